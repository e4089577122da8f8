/*
 * Keeps the current lists of cameras and capture microphones and raises Changed each time they are
 * rebuilt. StartAsync starts a device watcher for video capture devices, whose events maintain
 * cameraInfo under gate, then registers for audio endpoint notifications. Both sources call
 * Refresh, which rebuilds both lists from scratch, sorts them and swaps the public properties. The
 * lists stay empty until StartAsync runs.
 */
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using System.Runtime.CompilerServices;
using Windows.Devices.Enumeration;

namespace WeldeRix;

internal sealed record CameraDevice(string Id, string Name, CameraKind Kind);

// A capture endpoint; IsVirtual is only used to sort virtual inputs last.
internal sealed record MicDevice(string Id, string Name, bool IsVirtual);

// Watches the system for cameras and microphones coming and going, and reports the list.
internal sealed class DeviceCatalog : IDisposable, IMMNotificationClient
{
    private readonly MMDeviceEnumerator audio = new();
    private readonly object gate = new();
    /// <summary>
    /// Keyed by device ID and written from watcher callback threads, so every access takes gate.
    /// </summary>
    private readonly Dictionary<string, DeviceInformation> cameraInfo = new();
    private DeviceWatcher? watcher;
    /// <summary>
    /// Until the initial wait ends, watcher events only fill cameraInfo, so a burst of Added events
    /// doesn't rebuild the lists once per camera.
    /// </summary>
    private bool watching;

    public IReadOnlyList<CameraDevice> Cameras { get; private set; } = Array.Empty<CameraDevice>();
    public IReadOnlyList<MicDevice> Microphones { get; private set; } = Array.Empty<MicDevice>();
    public MicDevice? DefaultMicrophone { get; private set; }

    // Whether the synthetic devices are appended to the lists.
    public bool IncludeSynthetic { get; init; }

    /// <summary>
    /// Static, so it affects every catalog. When set, Refresh drops every watched camera, leaving
    /// at most the synthetic ones.
    /// </summary>
    public static bool HideRealCameras { get; set; }

    public event Action? Changed;

    public async Task StartAsync()
    {
        watcher = DeviceInformation.CreateWatcher(DeviceClass.VideoCapture);
        var initial = new TaskCompletionSource();
        watcher.Added += (_, info) => { lock (gate) cameraInfo[info.Id] = info; if (watching) Refresh(); };
        watcher.Removed += (_, update) => { lock (gate) cameraInfo.Remove(update.Id); if (watching) Refresh(); };
        watcher.Updated += (_, update) =>
        {
            lock (gate)
                if (cameraInfo.TryGetValue(update.Id, out var info))
                    info.Update(update);
            if (watching) Refresh();
        };
        watcher.EnumerationCompleted += (_, _) => initial.TrySetResult();
        watcher.Start();
        // Continues once the initial enumeration completes or after five seconds, whichever comes
        // first. Cameras arriving later still refresh through the watcher events.
        await Task.WhenAny(initial.Task, Task.Delay(5000));
        watching = true;
        audio.RegisterEndpointNotificationCallback(this);
        Refresh();
    }

    /// <summary>
    /// Runs on watcher and audio callback threads one at a time, so an older list never replaces
    /// a newer one; Changed may fire on any thread.
    /// </summary>
    [MethodImpl(MethodImplOptions.Synchronized)]
    private void Refresh()
    {
        List<CameraDevice> cameras;
        // Sorted by Kind's enum order and then by name, ignoring case. Synthetic cameras follow
        // the sorted real ones.
        lock (gate)
            cameras = cameraInfo.Values
                .Where(info => info.IsEnabled && !HideRealCameras)
                .Select(info => new CameraDevice(info.Id, info.Name, Kind(info)))
                .OrderBy(camera => camera.Kind)
                .ThenBy(camera => camera.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        if (IncludeSynthetic)
            cameras.AddRange(SyntheticCamera.Devices);

        List<MicDevice> microphones = [];
        MicDevice? defaultMic = null;
        // If enumeration throws, the microphones found before the failure are kept and the default
        // stays null.
        try
        {
            foreach (var device in audio.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
            {
                string name = device.FriendlyName;
                microphones.Add(new MicDevice(device.ID, name, IsVirtualMic(name)));
            }
            if (audio.HasDefaultAudioEndpoint(DataFlow.Capture, Role.Console))
            {
                string defaultId = audio.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Console).ID;
                // The default is matched among the active endpoints just listed, so it is null
                // when it isn't one of them.
                defaultMic = microphones.FirstOrDefault(mic => mic.Id == defaultId);
            }
        }
        catch (Exception ex)
        {
            Log.Warn($"Microphones unavailable: {ex.Message}");
        }
        // false sorts before true, so real microphones come first. The synthetic microphone is
        // added after sorting, so it always ends last.
        microphones = microphones.OrderBy(mic => mic.IsVirtual).ThenBy(mic => mic.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        if (IncludeSynthetic)
            microphones.Add(SyntheticMicrophone.Device);

        Cameras = cameras;
        Microphones = microphones;
        DefaultMicrophone = defaultMic;
        Changed?.Invoke();
    }

    private static bool IsVirtualMic(string name)
    {
        // A lowercased substring match, so "Line (Virtual Cable)" counts as virtual.
        string lower = name.ToLowerInvariant();
        return new[] { "virtual", "cable", "voicemeeter", "obs", "nvidia broadcast", "krisp" }
            .Any(lower.Contains);
    }

    private static CameraKind Kind(DeviceInformation info)
    {
        string lower = info.Name.ToLowerInvariant();
        if (new[] { "virtual", "obs", "camo", "snap camera", "ndi", "mmhmm", "xsplit", "manycam" }.Any(lower.Contains))
            return CameraKind.Virtual;

        // These cameras carry no panel data at all, so their position cannot be claimed.
        var panel = info.EnclosureLocation?.Panel ?? Panel.Unknown;
        // With no EnclosureLocation, InDock == false yields false and panel is Unknown. Such a
        // camera can only become Usb or Other, depending on whether its ID contains "usb#".
        bool sits = info.EnclosureLocation?.InDock == false && info.EnclosureLocation?.InLid != true;
        if (sits && panel is not (Panel.Front or Panel.Back or Panel.Unknown))
            return CameraKind.BuiltIn;
        if (panel is Panel.Front or Panel.Back || info.EnclosureLocation?.InLid == true)
            return CameraKind.BuiltIn;
        if (info.Id.Contains("usb#", StringComparison.OrdinalIgnoreCase))
            return CameraKind.Usb;
        return CameraKind.Other;
    }

    public void Dispose()
    {
        // Cleared first, so watcher events during shutdown stop rebuilding the lists. An
        // unregister failure is swallowed so the watcher is still stopped and the enumerator
        // disposed.
        watching = false;
        try { audio.UnregisterEndpointNotificationCallback(this); }
        catch (Exception) { }

        watcher?.Stop();
        audio.Dispose();
    }

    void IMMNotificationClient.OnDeviceStateChanged(string deviceId, DeviceState newState) => Refresh();
    void IMMNotificationClient.OnDeviceAdded(string pwstrDeviceId) => Refresh();
    void IMMNotificationClient.OnDeviceRemoved(string deviceId) => Refresh();
    void IMMNotificationClient.OnDefaultDeviceChanged(DataFlow flow, Role role, string defaultDeviceId)
    {
        // Only the capture console default matters, since that is the role Refresh reads.
        if (flow == DataFlow.Capture && role == Role.Console)
            Refresh();
    }
    /// <summary>
    /// Property changes, such as a renamed endpoint, don't trigger a rebuild.
    /// </summary>
    void IMMNotificationClient.OnPropertyValueChanged(string pwstrDeviceId, PropertyKey key) { }
}
