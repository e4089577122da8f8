/*
 * Runs Velopack's hooks first: installing or updating registers the protocol handler, and
 * uninstalling removes it and deletes user data. The app then either runs the stream self-test or
 * parses options, sets the base URL, starts logging, optionally registers the protocol, and shows
 * the app only in the first instance.
 */
using System;
using Velopack;

namespace WeldeRix;

public static class Program {
    [STAThread]
    public static int Main(string[] args) {
        VelopackApp.Build()
            .OnAfterInstallFastCallback(_ => ProtocolHandler.Register())
            .OnAfterUpdateFastCallback(_ => ProtocolHandler.Register())
            .OnBeforeUninstallFastCallback(_ => {
                ProtocolHandler.Unregister();
                AppConfig.DeleteUserData();
            })
            .Run();

        // The self-test needs at least one more argument, and it skips option parsing and the
        // single-instance check.
        if (args.Length > 1 && args[0] == "--selftest-stream") {
            Log.Start();
            return StreamSelfTest.Run(args[1..]);
        }

        var options = LaunchOptions.Parse(args);
        AppConfig.BaseUrl = options.BaseUrl ?? AppConfig.DefaultBaseUrl;
        Log.Start();

        if (options.RegisterProtocol) ProtocolHandler.Register();

        // A later launch passes its arguments to the open instance and exits with 0.
        if (!SingleInstance.TryBecomePrimary(args)) {
            Log.Info("WeldeRix is already open: passed it the launch arguments");
            return 0;
        }

        var app = new App(options);
        app.InitializeComponent();
        return app.Run();
    }
}
