using System.Threading.Tasks;
using System.Windows;
using IxdaVan.ViewModel;

namespace IxdaVan
{
    public partial class App : Application
    {
        /// <summary>
        /// Opens the main window, whose view model loads the config, then sends the stored event
        /// logs in the background.
        /// </summary>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            new MainWindow().Show();
            Task.Factory.StartNew(() => EventLogger.Singleton.SendData());
        }
    }
}
