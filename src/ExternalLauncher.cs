using System.Diagnostics;

namespace WeldeRix;

/// <summary>
/// Hands a link to the system's handler for its scheme: the default browser for web pages, the
/// Settings app for <c>ms-settings:</c>, and so on.
/// </summary>
internal static class ExternalLauncher
{
    public static void Open(Uri uri)
    {
        try
        {
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception exception)
        {
            // Only the scheme and host are logged, so query strings stay out of the log.
            Log.Error("Couldn't open a " + uri.Scheme + " link " + uri.Host, exception);
        }
    }
}
