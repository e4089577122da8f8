using System.Net.Http;
using System.Net.Http.Headers;

namespace WeldeRix;

/// <summary>
/// One Studio session's own log: every <see cref="Log"/> line from opening the Studio to closing
/// it, in a file of its own that can be sent to support. The 20 newest are kept.
/// </summary>
internal static class SessionLog
{
    private const int Keep = 20;
    private static readonly object Gate = new();
    private static readonly string Folder = Path.Combine(AppConfig.DataDirectory, "Logs", "Sessions");
    /// <summary>
    /// Open sessions, oldest first: a Studio closing while the next one opens still ends its own
    /// file, so sessions end in the order they began.
    /// </summary>
    private static readonly Queue<(StreamWriter Writer, string Path)> Sessions = new();

    /// <summary>Starts a new session file. The key is only named masked.</summary>
    public static void Begin(string streamKey)
    {
        string? failure = null;
        // Log is called outside the lock: Log takes its own lock first and then this one.
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(Folder);
                foreach (var old in Directory.GetFiles(Folder, "*.log").OrderDescending().Skip(Keep - 1)) File.Delete(old);
                var path = Path.Combine(Folder, $"{DateTime.Now:yyyyMMdd-HHmmss}.log");
                Sessions.Enqueue((new StreamWriter(new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read)) { AutoFlush = true }, path));
            }
            catch (Exception exception)
            {
                failure = exception.Message;
            }
        }
        if (failure is null) Log.Info($"Session log for {StreamKeys.Mask(streamKey)}");
        else Log.Warn("No session log: " + failure);
    }

    /// <summary>Closes the oldest open session's file and returns its path, or null when no session was open.</summary>
    public static string? End()
    {
        lock (Gate)
        {
            if (!Sessions.TryDequeue(out var ended)) return null;
            ended.Writer.Dispose();
            return ended.Path;
        }
    }

    /// <summary>Called by <see cref="Log"/> for every line.</summary>
    internal static void Write(string line)
    {
        lock (Gate)
        {
            foreach (var (writer, _) in Sessions)
                try { writer.WriteLine(line); }
                catch (IOException) { }
        }
    }

    /// <summary>
    /// Sends an ended session's log to the web app, authorized by the event's upload token. Without
    /// a file or a token nothing is sent; a failure is logged and the file stays on disk.
    /// </summary>
    public static void UploadInBackground(string? file, string? token)
    {
        if (file is null || string.IsNullOrEmpty(token)) return;
        _ = Task.Run(async () =>
        {
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
                using var request = new HttpRequestMessage(HttpMethod.Post, AppConfig.WebAppUrl("/api/logs"));
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                request.Content = new ByteArrayContent(await File.ReadAllBytesAsync(file));
                request.Content.Headers.ContentType = new MediaTypeHeaderValue("text/plain") { CharSet = "utf-8" };
                using var response = await http.SendAsync(request);
                if (response.IsSuccessStatusCode) Log.Info("Session log uploaded: " + Path.GetFileName(file));
                else Log.Warn($"Session log upload refused: {(int)response.StatusCode}");
            }
            catch (Exception exception)
            {
                Log.Warn("Session log not uploaded: " + exception.Message);
            }
        });
    }
}
