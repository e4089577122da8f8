using System.Text.Json;

namespace WeldeRix;

/// <summary>
/// The viewer's own preferences (the web zoom, each window's placement), kept as JSON in the data
/// folder. A missing or unreadable file counts as a first start: every value takes its default.
/// </summary>
internal sealed class Settings
{
    private const string FileName = "settings.json";
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>Read once, on first use; every window shares it.</summary>
    public static Settings Current { get; } = JsonFile.Load<Settings>(FileName, Json, settings => settings.Placements is not null);

    /// <summary>The web view's zoom factor; 0 until the user zooms (MainWindow reads that as 100%).</summary>
    public double WebZoom { get; set; }

    /// <summary>Saved window rectangles by window name (<see cref="WindowPlacement"/>).</summary>
    public Dictionary<string, WindowPlacement.Bounds> Placements { get; set; } = [];

    /// <summary>Writes the file; a failure is logged and the program goes on with what it has.</summary>
    public void Save() => JsonFile.Save(FileName, this, Json);
}
