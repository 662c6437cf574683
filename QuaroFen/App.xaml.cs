using System.Windows;

namespace QuaroFen;

/// <summary>
/// Starts the launcher window.
/// </summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        new MainWindow().Show();
    }
}
