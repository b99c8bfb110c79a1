/*
 * Allows only one running copy of the application by claiming a named system-wide mutex at startup
 * and shutting down when another process already holds it.
 */
using System.Windows;
using System.Threading;

namespace EvviTia
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// The name is shared across processes, so every instance opens this same mutex.
        /// </summary>
        private static readonly Mutex mutex = new Mutex(false, "01abbbbb-1031-62f5-0d89-0260d894833b");

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            try
            {
                // A zero timeout checks without waiting; false means another instance owns it.
                if (!mutex.WaitOne(0, false))
                {
                    MessageBox.Show("EvviTia is already running.", "Ralnoto", MessageBoxButton.OK, MessageBoxImage.Hand);
                    System.Windows.Application.Current.Shutdown(0);
                    return;
                }
            }
            catch { }
        }
    }
}
