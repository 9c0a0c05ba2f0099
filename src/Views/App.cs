using System.Windows;
using System.Windows.Threading;
using BloodborneLauncher.Core;

namespace BloodborneLauncher.Views;

/// <summary>The application, and the program's start.</summary>
public sealed class App : Application
{
    App()
    {
        // The stand-in's theme first, the launcher's own brushes, fonts and styles on top.
        Resources.MergedDictionaries.Add(new() { Source = new("pack://application:,,,/Wpf.Ui;component/Themes/Dark.xaml") });
        Resources.MergedDictionaries.Add(new() { Source = new("pack://application:,,,/Nightwatch Co-op;component/Themes/Launcher.xaml") });
        // Dialogs and the save editor may outlive the main window; closing it ends the program.
        ShutdownMode = ShutdownMode.OnMainWindowClose;
    }

    [STAThread]
    public static void Main(string[] args)
    {
        // First, because the rename and the cleanup windows borrow its ShutdownMode.
        var app = new App();
        if (LanternRename.Run(args)) return;
        // Before any static list that calls T() is touched.
        Localization.Initialize();
        Updater.CleanUp();
        var stuck = LayoutCleanup.Run(Updater.OwnPackage ?? "");

        // What is logged before the window exists waits for it.
        var ws = Workspace.Current;
        List<(string, LogLevel)> early = [];
        void Keep(string message, LogLevel level) => early.Add((message, level));
        ws.Logged += Keep;
        ws.Initialise();
        if (Paths.ConfigMoved == ConfigMove.Failed)
            ws.Log(Localization.F($"The settings stay in {Paths.ConfigDir}: moving them to the new folder failed. It is tried again at the next start."), LogLevel.Warn);
        if (stuck.Count > 0)
            ws.Log(Localization.T("These old engine files could not be removed: ") + string.Join(", ", stuck), LogLevel.Warn);

        LauncherTheme.Apply(ws.Settings, Views.MainWindow.Glass(ws.Settings));
        ws.Logged -= Keep;
        var window = new MainWindow(early);
        app.MainWindow = window;
        window.Show();
        window.ApplyBackdrop();

        // Once the window is up and the dispatcher runs, so awaits come back to this thread.
        app.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, () =>
        {
            if (!ws.Settings.Bool("setup_shown")) SetupGuide.Open(firstRun: true);
        });
        app.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, () =>
        {
            if (ws.Settings.Bool("check_updates")) _ = ws.CheckForUpdatesAsync(quiet: true);
            if (NightwatchVpn.Shipped is { } endpoint) _ = NightwatchVpn.RenewIfDueAsync(endpoint, Paths.ConfigDir);
        });
        app.Run();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        Workspace.Current.SaveNow();
        DiscordPresence.Stop();
        MapPrep.Stop();
        NightwatchVpn.DisconnectOnExit();
        base.OnExit(e);
    }
}
