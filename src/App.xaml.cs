/*
 * Starts the app by hooking translation into every window that loads, clearing stale temp
 * directories and registering file associations. It then shows the login dialog. A successful
 * login opens MainWindow with the session, and any other outcome shuts the app down. On exit, the
 * current session's temp files are removed.
 */
using System.Windows;
using TSentinelVault.Services;

namespace TSentinelVault;

public partial class App : Application
{
    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is Window window)
            DesktopLanguage.Apply(window);
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        DesktopLanguage.Initialize();
        // An implicit Window style skips derived windows, so every window is translated through a
        // class handler instead.
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler(Window_Loaded));
        // Explicit shutdown keeps the app running when the login dialog closes, because no main
        // window exists yet. Shutdown switches to OnMainWindowClose only after MainWindow is
        // assigned.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        TempFileService.CleanupStaleDirectories();
        FileAssociationService.EnsureRegistered();
        var login = new LoginWindow();
        if (login.ShowDialog() == true && login.Session is not null)
        {
            var window = new MainWindow(login.Session);
            MainWindow = window;
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            window.Show();
        }
        else Shutdown();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        TempFileService.CleanupCurrentSession();
        base.OnExit(e);
    }
}
