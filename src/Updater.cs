using Velopack.Locators;

namespace WeldeRix;

/// <summary>
/// Tidies Velopack's packages folder. Velopack offers no public call for it (UpdateManager's
/// CleanPackagesExcept is protected), so this does what that method documents: every .nupkg but
/// the newest full package, and every unfinished .partial download, is removed.
/// </summary>
internal static class Updater
{
    /// <summary>Run at every start, in the background; nothing to do when the program isn't installed.</summary>
    public static void CleanUp()
    {
        try
        {
            if (!VelopackLocator.IsCurrentSet) return;
            var locator = VelopackLocator.Current;
            if (locator.CurrentlyInstalledVersion is null || locator.PackagesDir is not { } folder || !Directory.Exists(folder)) return;
            // The newest full package is the installed version, or an update waiting for a restart.
            var keep = locator.GetLatestLocalFullPackage()?.FileName;
            foreach (var file in Directory.EnumerateFiles(folder))
            {
                var name = Path.GetFileName(file);
                if (name.EndsWith(".partial", StringComparison.OrdinalIgnoreCase) ||
                    name.EndsWith(".nupkg", StringComparison.OrdinalIgnoreCase) && !string.Equals(name, keep, StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(file);
                    Log.Info("Removed an old update file: " + name);
                }
            }
        }
        catch (Exception exception)
        {
            Log.Warn("Couldn't tidy the update files: " + exception.Message);
        }
    }
}
