using System.Windows;

namespace WeldeRix;

/// <summary>
/// A scripted walk through a test Studio for layout checks (<c>--debug-scenario KEY</c>): synthetic
/// sources only, no saved media, each step snapshotted, then the program closes. The Studio opens
/// the usual way, so the event lookup and its purchase check apply.
/// </summary>
internal static class DebugScenario
{
    /// <summary>Starts the walk when the options ask for it; called once the main window's web view is up.</summary>
    public static void RunIfRequested(MainWindow window, LaunchOptions options)
    {
        if (options.DebugScenarioKey is not { } key || !StreamKeys.LooksValid(key)) return;
        // Set before the Studio opens: its engine reads both when it starts.
        DeviceCatalog.HideRealCameras = true;
        StudioEngine.SkipSavedMedia = true;
        _ = RunAsync(window, key, options.SnapshotDirectory);
    }

    private static async Task RunAsync(MainWindow window, string key, string? folder)
    {
        try
        {
            Log.Info("Debug scenario: started");
            await window.OpenStudioAsync(key);
            if (StudioWindow.Current is not { } studio)
            {
                Log.Warn("Debug scenario: no Studio opened");
                return;
            }
            await Until(() => studio.Engine.Status == StudioStatus.Ready);
            await Step("studio");

            var showedAll = StudioPreferences.Current.ShowAllCameras;
            studio.SetAllCameras(true);
            await Step("strip");
            studio.ScrollStrip(end: true);
            await Step("strip-end");
            studio.ScrollStrip(end: false);

            // A stand-in for a slide show in front, then the Studio minimized behind it and back.
            var slides = new TestSlideWindow();
            slides.Show();
            await Step("slides");
            studio.Away(minimize: true);
            await Step("away");
            studio.Away(minimize: false);
            await Step("back");
            slides.Close();

            studio.SetAllCameras(showedAll);
            var closed = new TaskCompletionSource();
            studio.StudioClosed += (_, _) => closed.TrySetResult();
            studio.CloseNow();
            await closed.Task.WaitAsync(TimeSpan.FromSeconds(30));
            Log.Info("Debug scenario: done");
        }
        catch (Exception exception)
        {
            Log.Error("Debug scenario failed", exception);
        }
        finally
        {
            Application.Current.Shutdown();
        }

        // Each step is given two seconds to lay out and render before it is captured.
        async Task Step(string name)
        {
            await Task.Delay(2000);
            await DebugSnapshots.CaptureAsync(name, folder);
        }
    }

    /// <summary>Waits for a condition, checked on the UI thread, for at most 30 seconds.</summary>
    private static async Task Until(Func<bool> condition)
    {
        for (var waited = 0; !condition() && waited < 30_000; waited += 250) await Task.Delay(250);
    }
}
