using System.Text.Json;
using System.Text.Json.Serialization;

namespace WeldeRix;

/// <summary>
/// How the Studio was last set up — quality, framing, devices, the strip's media — kept as JSON in the data folder.
/// A missing or unreadable file counts as a first start: every value takes its default.
/// </summary>
internal sealed class StudioPreferences
{
    private const string FileName = "studio.json";
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };
    private static readonly object Gate = new();

    /// <summary>Read once, on first use; the window and the engine share it.</summary>
    public static StudioPreferences Current { get; } =
        JsonFile.Load<StudioPreferences>(FileName, Json, preferences => preferences is { MediaFiles: not null, LoopingMedia: not null });

    /// <summary>"720p" or "1080p"; anything else is read as 1080p.</summary>
    public string Resolution { get; set; } = "1080p";
    public Framing Framing { get; set; } = Framing.Automatic;
    /// <summary>Camera switches dissolve rather than cut.</summary>
    public bool Dissolve { get; set; }
    /// <summary>The camera last picked by hand; null until one is.</summary>
    public string? CameraId { get; set; }
    /// <summary>The microphone picked; null follows the system's.</summary>
    public string? MicId { get; set; }
    /// <summary>Pictures, videos and PDFs in the strip, reopened at the next start.</summary>
    public List<string> MediaFiles { get; set; } = [];
    /// <summary>Those of the videos that loop.</summary>
    public List<string> LoopingMedia { get; set; } = [];
    public bool AutoFailover { get; set; } = true;
    public bool RecordLocally { get; set; } = true;
    public bool ShowAllCameras { get; set; } = true;
    /// <summary>Only the local preview is mirrored, never the stream.</summary>
    public bool MirrorPreview { get; set; }

    /// <summary>Writes the file; a failure is logged and the Studio goes on with what it has.</summary>
    public void Save()
    {
        // The engine saves from pool threads as well as the window's: one write at a time.
        lock (Gate) JsonFile.Save(FileName, this, Json);
    }
}
