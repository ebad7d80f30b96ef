using System.Windows;
using System.Windows.Threading;

namespace CpuTool
{
    public partial class App : Application
    {
        /// <summary>
        /// Shows the splash, builds the main window once the splash has been drawn, then shows the
        /// main window and closes the splash.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            var splash = new SplashWindow();
            splash.Show();

            Dispatcher.InvokeAsync(() =>
            {
                MainWindow = new MainWindow();
                MainWindow.Show();
                splash.Close();
            }, DispatcherPriority.Background);
        }
    }
}
