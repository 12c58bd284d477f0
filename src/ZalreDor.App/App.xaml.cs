using System.Windows;

namespace ZalreDor.App;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Opens the main window; the application ends when it closes.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        new MainWindow().Show();
    }
}
