/*
 * Dialog for entering an IP address. Keyboard focus starts in tbIP, and OK sets DialogResult to
 * true, which closes the window when it was opened with ShowDialog.
 */
using System.Runtime.CompilerServices;

namespace SPICE3VirtualPointer
{
	public partial class IPAddressView
 : MahApps.Metro.Controls.MetroWindow, System.ComponentModel.INotifyPropertyChanged
	{
		/// <summary>
		/// IP address property
		/// </summary>
		string _ipAddress;
		public string IPAddress
		{
			get
			{
				return _ipAddress;
			}
			// Each assignment raises PropertyChanged, so a binding can follow the property.
			set
			{
				_ipAddress = value;
				RaisePropertyChanged();
			}
		}

		public IPAddressView()
		{
			InitializeComponent();
			tbIP.Focus();
		}

		private void btnOK_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			this.DialogResult = true;
		}

		#region INotifyPropertyChanged
		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// CallerMemberName fills in the calling member's name, so the IPAddress setter reports
		/// "IPAddress".
		/// </summary>
		protected void RaisePropertyChanged([CallerMemberName] string propertyName = null)
		{
			if (PropertyChanged != null)
			{
				this.PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
			}
		}
		#endregion
	}
}
