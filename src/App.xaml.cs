using System.IO;
using System.Windows;
using System.Windows.Threading;

using Velopack;
using Velopack.Sources;

namespace WeldeRix;

public sealed partial class App : System.Windows.Application
{
    private readonly LaunchOptions options;

    internal App(LaunchOptions options) => this.options = options;

    private static string CrashFile =>
        Path.Combine(AppContext.BaseDirectory, "crash.txt");

    protected override void OnStartup(StartupEventArgs e)
    {
        // Velopack must run before anything else: its startup hooks handle the
        // install/update/uninstall lifecycle flags, which otherwise crash on launch.
        VelopackApp.Build().Run();

        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            Crash(args.ExceptionObject as Exception ?? new Exception(args.ExceptionObject?.ToString()));
        DispatcherUnhandledException += (_, args) =>
        {
            Crash(args.Exception);
            // Marking it handled stops WPF's default crash dialog; the explicit shutdown then ends
            // the app instead of continuing in an unknown state.
            args.Handled = true;

            System.Windows.Application.Current.Shutdown();
        };
        // Marking the exception observed keeps it from escalating after being written.
        TaskScheduler.UnobservedTaskException += (_, args) => { Crash(args.Exception); args.SetObserved(); };

        Task.Run(() => Updater.CleanUp());

        base.OnStartup(e);

        var main = new WeldeRix.MainWindow(options);
        MainWindow = main;
        main.Show();
        // A later start's arguments arrive on a pipe thread; the window takes them on its own.
        SingleInstance.Listen(args => Dispatcher.BeginInvoke(() => main.HandleActivation(LaunchOptions.Parse(args))));
        // Recordings cut off by a crash get their index and real name.
        LocalRecorder.FinishLeftoversInBackground();
    }

    /// <summary>
    /// Every failure overwrites the same file, so only the most recent report survives; a write
    /// failure is swallowed so reporting never throws again.
    /// </summary>
    private static void Crash(Exception? exception)
    {
        try { File.WriteAllText(CrashFile, exception?.ToString() ?? "Unknown error."); } catch { }
    }
}
