using System.Windows;

namespace ObdaRel
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // Not shown here: the room console's ShowPlugin message shows it (MainWindow.handleShowPlugin).
            MainWindow = new MainWindow();
        }
    }
}
