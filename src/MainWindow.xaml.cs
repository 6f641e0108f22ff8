using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using OBNELIN.SPICE3;
using OBNELIN.SPICE3.ClientLib;
using OBNELIN.SPICE3.TraceBuffer;

namespace SPICE3VirtualPointer
{
	/// <summary>
	/// Shows the trajectory and the I/O view and, while running, feeds both from the card's
	/// trace buffer.
	/// </summary>
	public partial class MainWindow
 : MahApps.Metro.Controls.MetroWindow
	{
		TraceBufferClient _client;
		DispatcherTimer _timer;

		public MainWindow()
		{
			InitializeComponent();

			foreach (KeyValuePair<IOPort, string> prefix in PortConfig.PinPrefix)
			{
				IOPort port = prefix.Key;
				CheckBox checkBox = new CheckBox { Content = prefix.Value, Height = 16 };
				checkBox.Click += (sender, e) =>
				{
					ioCanvas.PortSubscriptionMap[port] = checkBox.IsChecked == true;
					ioCanvas.Invalidate(true);
				};
				spPorts.Children.Add(checkBox);
			}

			_timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(40) };
			_timer.Tick += OnTick;
		}

		/// <summary>
		/// Start asks for the card's address and connects; closing the dialog without OK does
		/// nothing. Stop leaves the I/O view with every pin at level 0.
		/// </summary>
		private void btnStartStop_Click(object sender, RoutedEventArgs e)
		{
			if (_timer.IsEnabled)
			{
				_timer.Stop();
				ioCanvas.IsRunning = false;
				ioCanvas.Invalidate(true);
				btnStartStop.Content = "Start";
				return;
			}

			IPAddressView view = new IPAddressView { Owner = this };
			if (view.ShowDialog() != true)
			{
				return;
			}

			_client = new TraceBufferClient(view.IPAddress);
			foreach (IOPort port in PortConfig.PinPrefix.Keys)
			{
				ioCanvas.SetDirections(port, _client.GetDirections(port));
			}
			ioCanvas.IsRunning = true;
			_timer.Start();
			btnStartStop.Content = "Stop";
		}

		/// <summary>
		/// Hands the events since the last tick to the view that shows them, then repaints.
		/// </summary>
		void OnTick(object sender, EventArgs e)
		{
			foreach (TraceEvent traceEvent in _client.ReadEvents())
			{
				switch (traceEvent.EventType)
				{
					case TraceEventType.SignalValue:
					case TraceEventType.XOutputRequest:
					case TraceEventType.YOutputRequest:
						trajectoryCanvas.SetValue(traceEvent);
						break;
					case TraceEventType.OutPort0:
					case TraceEventType.OutPort1:
					case TraceEventType.OutPort2:
					case TraceEventType.OutPort3L:
					case TraceEventType.OutPort3H:
					case TraceEventType.OutPort4L:
					case TraceEventType.OutPort4H:
					case TraceEventType.OutUniPort0:
					case TraceEventType.OutUniPort1:
						ioCanvas.SetValue(traceEvent.EventType, traceEvent.Value);
						break;
				}
			}

			trajectoryCanvas.Invalidate();
			ioCanvas.Invalidate(false);
		}
	}
}
