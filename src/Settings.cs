using System.Text.Json;

namespace WeldeRix;

/// <summary>
/// The viewer's own preferences (the web zoom, each window's placement), kept as JSON in the data
/// folder. A missing or unreadable file counts as a first start: every value takes its default.
/// </summary>
internal sealed class Settings
{
    private static readonly string FilePath = Path.Combine(AppConfig.DataDirectory, "settings.json");
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>Read once, on first use; every window shares it.</summary>
    public static Settings Current { get; } = Load();

    /// <summary>The web view's zoom factor; 0 until the user zooms (MainWindow reads that as 100%).</summary>
    public double WebZoom { get; set; }

    /// <summary>Saved window rectangles by window name (<see cref="WindowPlacement"/>).</summary>
    public Dictionary<string, WindowPlacement.Bounds> Placements { get; set; } = [];

    /// <summary>Writes the file; a failure is logged and the program goes on with what it has.</summary>
    public void Save()
    {
        try
        {
            Directory.CreateDirectory(AppConfig.DataDirectory);
            // Written beside and then moved over, so a crash mid-write leaves the old file whole.
            var temporary = FilePath + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(this, Json));
            File.Move(temporary, FilePath, overwrite: true);
        }
        catch (Exception exception)
        {
            Log.Error("Couldn't save the settings", exception);
        }
    }

    private static Settings Load()
    {
        try
        {
            if (File.Exists(FilePath) && JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath), Json) is { Placements: not null } settings)
                return settings;
        }
        catch (Exception exception)
        {
            Log.Warn("Settings unreadable, starting with defaults: " + exception.Message);
        }
        return new Settings();
    }
}
