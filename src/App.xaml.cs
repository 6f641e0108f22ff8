/*
 * Catches exceptions left unhandled on the UI dispatcher, shows each message down the
 * inner-exception chain in one box, and marks it handled so the application keeps running.
 */
namespace SPICE3VirtualPointer
{
	public partial class App
 : System.Windows.Application
	{
		void Application_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
		{
			string msg = "The following error has occurred:\n";
			for (System.Exception ex = e.Exception; ex != null; ex = ex.InnerException)
			{
				msg += ("\n" + ex.Message);
			}
			System.Windows.MessageBox.Show(msg, "ERROR");
			e.Handled = true;
		}

	}
}
