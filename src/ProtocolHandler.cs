using Microsoft.Win32;

namespace WeldeRix;

/// <summary>
/// The <c>welderix:</c> link scheme, registered for the current user: opening such a link starts
/// this program with the link as its one argument (a running copy then takes it over).
/// </summary>
internal static class ProtocolHandler
{
    private const string Scheme = "welderix";
    private const string KeyPath = @"Software\Classes\" + Scheme;

    /// <summary>Points the scheme at this executable; run at install, at every update and on request.</summary>
    public static void Register()
    {
        var exe = Environment.ProcessPath;
        if (exe is null) return;
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(KeyPath);
            key.SetValue("", "URL:WeldeRix");
            key.SetValue("URL Protocol", "");
            using (var icon = key.CreateSubKey("DefaultIcon")) icon.SetValue("", $"\"{exe}\",0");
            using var command = key.CreateSubKey(@"shell\open\command");
            command.SetValue("", $"\"{exe}\" \"%1\"");
            Log.Info("Registered the welderix: links");
        }
        catch (Exception exception)
        {
            Log.Warn("Couldn't register the welderix: links: " + exception.Message);
        }
    }

    /// <summary>Removes the scheme again (uninstall).</summary>
    public static void Unregister()
    {
        try { Registry.CurrentUser.DeleteSubKeyTree(KeyPath, throwOnMissingSubKey: false); }
        catch (Exception exception) { Log.Warn("Couldn't remove the welderix: links: " + exception.Message); }
    }
}
