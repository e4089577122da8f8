namespace WeldeRix;

/// <summary>
/// The program's log: one line per entry in a file in the data folder, safe to call from any
/// thread. Entries written while a Studio session is open also go to that session's log. Before
/// <see cref="Start"/> nothing is written.
/// </summary>
internal static class Log
{
    private const long KeepBytes = 4 << 20;
    private static readonly object Gate = new();
    private static FileStream? file;
    private static StreamWriter? writer;

    /// <summary>The log file, in the data folder's Logs.</summary>
    private static string FilePath { get; } = Path.Combine(AppConfig.DataDirectory, "Logs", "WeldeRix.log");

    /// <summary>
    /// Opens the log and writes who is running where. A log past 4 MB is kept once as .old.log
    /// and started afresh. Failing to open it only means running without a log.
    /// </summary>
    public static void Start()
    {
        lock (Gate)
        {
            if (writer is not null) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                if (File.Exists(FilePath) && new FileInfo(FilePath).Length > KeepBytes)
                    File.Move(FilePath, Path.ChangeExtension(FilePath, ".old.log"), overwrite: true);
                // Shared, so a second copy that is about to hand over its arguments can still log.
                file = new FileStream(FilePath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete, 1);
                writer = new StreamWriter(file) { AutoFlush = true };
            }
            catch (Exception exception)
            {
                System.Diagnostics.Debug.WriteLine("No log: " + exception.Message);
            }
        }
        Info($"WeldeRix {AppInfo.Version} ({AppInfo.Build}) on {AppInfo.SystemDescription}, web app {AppConfig.BaseUrl}");
    }

    public static void Info(string message) => Write("INFO", message);

    public static void Warn(string message) => Write("WARN", message);

    public static void Error(string message, Exception? exception) =>
        Write("ERROR", exception is null ? message : message + Environment.NewLine + exception);

    private static void Write(string level, string message)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{Environment.CurrentManagedThreadId}] {level} {message}";
        lock (Gate)
        {
            try
            {
                if (file is not null && writer is not null)
                {
                    // Another copy may have appended since; each line goes to the end.
                    file.Seek(0, SeekOrigin.End);
                    writer.WriteLine(line);
                }
            }
            catch (IOException) { }
            SessionLog.Write(line);
        }
    }
}
