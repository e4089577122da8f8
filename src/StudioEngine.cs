using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace WeldeRix;

// The live production — one camera (or screen share) on air, sound from the microphone
// and from the video being played, and everything the producer does changing what
// viewers see and hear at the next cut. Nothing here touches the screen; the window
// only renders these properties and calls these methods.
internal sealed class StudioEngine : IAsyncDisposable
{
    public StudioEvent Event { get; private set; }
    public StudioStatus Status { get; private set; } = StudioStatus.Starting;
    public IReadOnlyList<CameraDevice> Cameras
    {
        get
        {
            var all = new List<CameraDevice>(devices.Cameras);
            if (screenShare is not null) all.Add(screenShare.Device);
            lock (media) all.AddRange(media.Select(item => item.Device));
            return all;
        }
    }
    public IReadOnlyList<MediaItem> Media { get { lock (media) return media.ToArray(); } }
    // Files mid-analysis — holding up where a camera's tile would be.
    public IReadOnlyList<string> Preparing { get { lock (preparing) return preparing.ToArray(); } }
    public IReadOnlyList<MicDevice> Microphones => devices.Microphones;
    public MicDevice? SystemMicrophone => devices.DefaultMicrophone
        ?? devices.Microphones.FirstOrDefault(m => !m.IsVirtual) ?? devices.Microphones.FirstOrDefault();

    public string? SelectedCameraId { get; private set; }
    public string? OnAirCameraId => video.OnAirId;
    public string? SwitchingToCameraId => video.SwitchingToId;
    public string? SelectedMicId { get; private set; }        // null = the system default
    public string? OnAirMicName => mic?.Name;
    public float Level { get; private set; }   // peak level, 0…1

    public PublisherStats? Stats { get; private set; }
    public string? Problem { get; private set; }
    public StudioNotice? Notice { get; private set; }
    public DateTime? LiveSince => publisher?.LiveSince;
    public bool WentLive { get; private set; }
    public int Attempt => publisher?.Attempt ?? 0;
    public string? RecordingName => recorder?.FileName;
    public bool CameraDenied { get; private set; }
    public bool MicDenied { get; private set; }
    public VideoCodec Codec => publisher?.Codec ?? PreferredCodec;
    public VideoCodec PreferredCodec { get; } = Environment.GetEnvironmentVariable("WELDERIX_STREAM_CODEC") == "h264" ? VideoCodec.H264 : VideoCodec.Hevc;
    public int ProgramWidth => video.Width;
    public int ProgramHeight => video.Height;

    public bool Muted { get => audio.Muted; set { if (audio.Muted == value) return; audio.Muted = value; Log.Info(value ? "Muted" : "Unmuted"); Changed?.Invoke(); } }
    public bool VideoSoundOnAir => !audio.Microphone.IsOpen;
    public bool IsBroadcasting => Status is StudioStatus.Connecting or StudioStatus.Live or StudioStatus.Reconnecting or StudioStatus.Stopping;

    // When set, the saved media list is neither loaded at start nor overwritten.
    public static bool SkipSavedMedia { get; set; }

    public event Action? Changed;
    public event Action<StudioStatus>? StatusChanged;
    public event Action<byte[], int, int>? Preview;

    private readonly DeviceCatalog devices;
    private readonly ProgramAudio audio;
    private readonly Timer audioTicker;
    private readonly bool synthetic;
    private readonly string? rtmpOverride;
    private readonly Dictionary<string, int> reopenings = [];
    private readonly List<MediaItem> media = [];
    private readonly List<string> preparing = [];
    private readonly Dictionary<IVideoSource, (int Width, int Height, Framing Framing)> openedFor = [];  // at what, so a switch to a source still correct can reuse it
    private readonly SemaphoreSlim standbyGate = new(1, 1);
    private readonly Dictionary<string, IVideoSource> standby = [];             // the strip's cameras, held open and quiet
    private readonly ConcurrentDictionary<string, VideoFrame> thumbnails = new();
    private readonly ConcurrentDictionary<string, double> standbyRestUntil = new();  // one that wouldn't stay is left alone for a while
    private readonly HashSet<IVideoSource> failedSources = [];                  // ones that already told whoever was switching to it
    private ProgramVideo video;
    private IAudioSource? mic;
    private Publisher? publisher;
    private LocalRecorder? recorder;
    private ScreenShare? screenShare;
    private string? cameraBeforeShare;
    private CancellationTokenSource? poller;
    private string? failedOverFrom;
    private bool started, shutDown;
    private int programHeight;

    public StudioEngine(StudioEvent studioEvent, bool syntheticSources, string? rtmpServerOverride)
    {
        Event = studioEvent;
        synthetic = syntheticSources;
        rtmpOverride = rtmpServerOverride;
        devices = new() { IncludeSynthetic = syntheticSources };

        programHeight = StudioPreferences.Current.Resolution == "720p" ? 720 : 1080;
        video = CreateProgramVideo(programHeight);
        // One clock for everything the studio sends. Audio is produced on its own callback
        // and the cut is applied on the render thread, so each timestamps against the same
        // clock and the muxer lines them up where their samples actually were.
        audio = new ProgramAudio(() => HostClock.Now);
        audio.Output += (first, samples) =>
        {
            if (audio.Anchor is not { } time) return;
            publisher?.Audio(time, first, samples);
            recorder?.Audio(time, first, samples);
        };
        audio.Mix += (first, samples) =>
        {
            if (audio.Anchor is not { } time) return;
            foreach (var item in Media.OfType<VideoMedia>()) item.MixInto(time, first, samples);
        };
        audio.Level += (peak, _) => { Level = peak; Changed?.Invoke(); };
        // Some microphone drivers go quiet after the OS manages the device — reopen, or the
        // stream goes out without sound until someone stops and starts it.
        audio.Stalled += OnMicStalled;
        audioTicker = new Timer(_ => audio.Tick(), null, 20, 20);   // ~50 Hz
        Microsoft.Win32.SystemEvents.PowerModeChanged += OnPowerModeChanged;
    }

    // A new program-side chain for a program size.
    private ProgramVideo CreateProgramVideo(int height) {
        var program = new ProgramVideo(height == 720 ? 1280 : 1920, height) { Framing = StudioPreferences.Current.Framing, Dissolve = StudioPreferences.Current.Dissolve };
        program.Output += (frame, time) => { publisher?.Video(frame, time); recorder?.Video(frame, time); Preview?.Invoke(frame, program.Width, program.Height); };
        program.Released += OnReleased;
        program.WentOnAir += OnWentOnAir;
        program.SwitchFailed += OnSwitchFailed;
        program.OnAirFailed += OnCameraFailed;
        program.OnAirStalled += OnCameraStalled;
        return program;
    }

    public async Task StartAsync()
    {
        if (started) return;
        started = true;
        SessionLog.Begin(Event.StreamKey);
        Log.Info($"Studio opened for {StreamKeys.Mask(Event.StreamKey)} ({(Event.IsTest ? "test" : "event")})");
        await devices.StartAsync();
        devices.Changed += OnDevicesChanged;

        // The remembered camera if it is still connected, otherwise the best one.
        var chosen = synthetic
            ? BestCamera()
            : Cameras.FirstOrDefault(c => c.Id == StudioPreferences.Current.CameraId) ?? BestCamera();
        if (chosen != null) await SelectCameraAsync(chosen.Id);

        if (synthetic)
        {
            SelectedMicId = SyntheticMicrophone.Device.Id;
        }
        else
        {
            // The remembered choice if that microphone is still connected, otherwise the system one.
            var saved = StudioPreferences.Current.MicId;
            SelectedMicId = saved is not null && Microphones.Any(m => m.Id == saved) ? saved : null;
        }
        await OpenMicAsync();

        Status = StudioStatus.Ready;
        Changed?.Invoke();
        // Not awaited: the studio is ready while the saved media is still opening.
        if (!SkipSavedMedia)
            AddMediaAsync(StudioPreferences.Current.MediaFiles.Where(File.Exists).ToList(), remember: false);
    }

    // Built-in webcams are poor sources; default to USB webcams first.
    private CameraDevice? BestCamera(string? except = null) =>
        Cameras
            .Where(c => c.Id != except && c.Kind is not (CameraKind.Screen or CameraKind.Media) && (synthetic || c.Kind != CameraKind.Synthetic))
            .OrderBy(c => c.Kind switch { CameraKind.Synthetic => synthetic ? -1 : 4, CameraKind.Usb => 0, CameraKind.Other => 1, CameraKind.BuiltIn => 2, CameraKind.Virtual => 3, _ => 4 })
            .FirstOrDefault();

    public Task SelectCameraAsync(string id) => SelectCameraAsync(id, true);

    // Cut failures are reported through OnSwitchFailed, so this method never propagates them.
    private async Task SelectCameraAsync(string id, bool remember)
    {
        // Reselecting the camera already on air does nothing, but the same id still switching or
        // not yet on air goes through again; ReopenAsync clears SelectedCameraId to force a
        // reopen.
        if (id == SelectedCameraId && OnAirCameraId == id) return;
        var device = Cameras.FirstOrDefault(c => c.Id == id);
        if (device is null) return;
        SelectedCameraId = id;
        // A person's pick is what auto-failover restores later; a fallback isn't a choice.
        if (remember) { failedOverFrom = null; if (device.Kind is not (CameraKind.Screen or CameraKind.Media or CameraKind.Synthetic)) { StudioPreferences.Current.CameraId = id; StudioPreferences.Current.Save(); } }
        Changed?.Invoke();
        try
        {
            // A fresh open gets warm = false, so the cut happens without waiting for its first
            // frame; standby cameras and media are already producing frames.
            var warm = true;                              // worth waiting for a frame before cutting
            IVideoSource source;
            if (device.Kind == CameraKind.Screen)
                source = new ScreenShareSource(() => screenShare, video.Width, video.Height);
            else if (device.Kind == CameraKind.Media && Media.FirstOrDefault(item => item.Id == id) is { } item)
                source = item;                              // already open, already decoding
            else if (await TakeStandbyAsync(id) is { } ready) source = ready;   // already open and quiet — the fast cut
            else { source = await OpenCameraAsync(device); warm = false; }
            // A source taken from standby or a paused media item has to be made active again
            // before it is put on air.
            source.Standby = false;
            CameraDenied = false;
            // A source that opens but fails during the cut comes back through the SwitchFailed
            // event, not as an exception.
            video.SwitchTo(source, warm);
        }
        catch (CameraAccessDeniedException) { CameraDenied = true; Log.Warn("Camera access denied"); Changed?.Invoke(); }
        catch (Exception error) { OnSwitchFailed(null, $"Couldn't switch to {device.Name}. {error.Message}"); }
    }

    // Every camera open and quiet, so switching to one is a cut rather than a wait — and
    // a tile waiting for that to be true never has to be chosen to see what's there.
    public void ShowAllCameras(bool on)
    {
        monitoring = on;
        if (on) standbyTimer ??= new Timer(_ => _ = ReconcileStandbyAsync(), null, 0, 1000);
        else { standbyTimer?.Dispose(); standbyTimer = null; _ = ReconcileStandbyAsync(); }
    }

    public VideoFrame? Thumbnail(string id) => id == "screen-share" ? screenShare?.Latest : Media.FirstOrDefault(item => item.Id == id) is { } shown ? shown.Picture : (thumbnails.TryGetValue(id, out var frame) ? frame : null);

    private bool monitoring;
    private Timer? standbyTimer;
    private int reconciling;

    // A camera that's on air, being switched to or selected isn't the strip's to hold.
    private bool IsBusy(string id)
    {
        var switching = video.SwitchingToId;
        var onAir = video.OnAirId;
        return id == onAir || id == switching || id == SelectedCameraId;
    }

    private async Task<IVideoSource> OpenCameraAsync(CameraDevice device)
    {
        var source = device.Kind == CameraKind.Synthetic
            ? SyntheticCamera.Start(device, video.Width, video.Height, video.Framing, false)
            : await CameraCapture.StartAsync(device, video.Width, video.Height, video.Framing, false);
        lock (openedFor) openedFor[source] = (video.Width, video.Height, video.Framing);
        source.Frame += frame => thumbnails[source.Id] = frame;
        return source;
    }

    private async Task CloseAsync(IVideoSource source)
    {
        lock (openedFor) openedFor.Remove(source);
        await source.DisposeAsync();
    }

    // Brings the open cameras in line with what the strip is asking for — called when
    // it is shown or hidden, and every second while it is shown.
    private async Task ReconcileStandbyAsync()
    {
        // Only one reconcile runs at a time; a timer tick that lands while the previous pass is
        // still opening cameras returns at once instead of queueing behind it.
        if (Interlocked.Exchange(ref reconciling, 1) == 1) return;
        try
        {
            var cameras = devices.Cameras;
            // An empty wanted set when the strip is hidden or the studio is shutting down makes
            // every held camera stale, so this same pass closes them all.
            var wanted = monitoring && !shutDown
                ? cameras.Where(c => !IsBusy(c.Id)).Select(c => c.Id).ToHashSet()
                : [];

            List<IVideoSource> stale;
            List<string> ready;
            await standbyGate.WaitAsync();
            try
            {
                // Stale sources are taken out of the map under the gate but closed after it is
                // released, so a slow dispose never holds up a cut waiting in TakeStandbyAsync.
                stale = standby.Where(pair => !wanted.Contains(pair.Key)).Select(pair => pair.Value).ToList();
                foreach (var source in stale) standby.Remove(source.Id);
                ready = standby.Keys.ToList();
            }
            finally { standbyGate.Release(); }

            foreach (var source in stale) await CloseAsync(source);

            foreach (var id in thumbnails.Keys.Where(id => cameras.All(c => c.Id != id)))
                thumbnails.TryRemove(id, out _);
            // A camera that failed to open or dropped out is skipped until its rest time passes;
            // with no entry, GetValueOrDefault gives 0, which is always in the past.
            foreach (var id in wanted.Where(id => !ready.Contains(id) && standbyRestUntil.GetValueOrDefault(id) < HostClock.Now))
                await OpenStandbyAsync(id);
        }
        catch (Exception error) { Log.Warn($"Camera strip: {error.Message}"); }
        finally { Interlocked.Exchange(ref reconciling, 0); }
    }

    private async Task OpenStandbyAsync(string id)
    {
        await standbyGate.WaitAsync();
        IVideoSource source;
        try
        {
            // Checked again under the gate because the wanted set was built before it was taken,
            // and a switch, a hide or another open may have happened since.
            if (standby.ContainsKey(id) || !monitoring || shutDown || IsBusy(id)) return;
            var device = devices.Cameras.FirstOrDefault(c => c.Id == id);
            if (device is null) return;
            // Under the gate, so a slow open can't race a switch to the same camera.
            source = await OpenCameraAsync(device);
            // The open can take a while; if the strip was hidden, the studio closed or the camera
            // got picked in the meantime, the fresh source is not the strip's to keep.
            if (!monitoring || shutDown || IsBusy(id)) { await CloseAsync(source); return; }
            source.Standby = true;
            source.Failed += _ => DropStandbyAsync(source);
            standby[id] = source;
            Log.Info($"Ready in the strip: {device.Name}");
        }
        catch (Exception error)
        {
            Log.Info($"{devices.Cameras.FirstOrDefault(c => c.Id == id)?.Name ?? "A camera"} can't stay ready: {error.Message}");
            // A camera that can't be opened rests 15 seconds on the host clock before the next
            // try, so a busy or broken device isn't hammered every second.
            standbyRestUntil[id] = HostClock.Now + 15;
        }
        finally { standbyGate.Release(); }
    }

    private async Task DropStandbyAsync(IVideoSource source)
    {
        await standbyGate.WaitAsync();
        try {
            // The Failed handler can fire after the source was taken for a cut or already dropped;
            // only the exact instance still held is removed, never a newer one under the same id.
            if (!standby.TryGetValue(source.Id, out var held) || held != source) return;   // already taken or dropped
            standby.Remove(source.Id);
            // Rests 10 seconds before the reconcile loop opens it again.
            standbyRestUntil[source.Id] = HostClock.Now + 10;
        }
        finally { standbyGate.Release(); }
        await CloseAsync(source);
    }

    // Only a camera still in the list is opened again.
    private async Task ReopenAsync(string id)
    {
        if (Cameras.FirstOrDefault(c => c.Id == id) is null) return;
        SelectedCameraId = null;
        await SelectCameraAsync(id, remember: false);
    }

    // A standby camera already open and quiet, so switching to it is a cut rather than
    // a wait. Thrown away if the program has changed size or framing since it was opened.
    private async Task<IVideoSource?> TakeStandbyAsync(string id) {
        await standbyGate.WaitAsync();
        try
        {
            // Removing under the gate means a source is handed to at most one switch, and
            // DropStandbyAsync then finds it gone and leaves it alone.
            if (!standby.Remove(id, out var source)) return null;
            lock (openedFor)
                if (openedFor.TryGetValue(source, out var at) && at == (video.Width, video.Height, video.Framing)) return source;
            // Closed without waiting so the switch goes on to open a fresh source right away.
            _ = CloseAsync(source);
            return null;
        }
        finally { standbyGate.Release(); }
    }

    private async Task CloseStandbyAsync() {
        List<IVideoSource> open;
        await standbyGate.WaitAsync();
        try
        {
            open = standby.Values.ToList();
            standby.Clear();
        }
        finally { standbyGate.Release(); }
        foreach (var source in open) await CloseAsync(source);
    }

    private void OnWentOnAir(IVideoSource source)
    {
        foreach (var item in Media.OfType<VideoMedia>()) item.OnAir = item == source;
        // Switch the microphone off while the video carries its own sound, back on the
        // moment it goes.
        var wantsMic = source is VideoMedia { HasSound: true };
        if (audio.Microphone.IsOpen == wantsMic) { audio.Microphone.Set(!wantsMic, HostClock.Now); Log.Info(wantsMic ? $"Viewers hear {source.Name}, not the microphone" : "Viewers hear the microphone again"); }
        Changed?.Invoke();
    }

    private void OnReleased(IVideoSource source)
    {
        if (source is MediaItem item) { item.Standby = true; return; }   // it keeps its place, paused
        // One that failed has already been reopened from scratch — this is the old
        // pipeline coming home, and has nothing left worth keeping.
        var superseded = false;
        // Remove both tests and clears the entry, so the set only holds sources whose release
        // hasn't come back yet.
        lock (failedSources) superseded = failedSources.Remove(source);
        bool kept;
        lock (openedFor) kept = openedFor.TryGetValue(source, out var at) && at == (video.Width, video.Height, video.Framing);
        // Only a real camera, still connected, opened for the current program and not already
        // replaced after a failure goes back to the strip; anything else is closed.
        if (!superseded && kept && monitoring && !shutDown && source is (CameraCapture or SyntheticCamera) && devices.Cameras.Any(c => c.Id == source.Id))
            _ = KeepReadyAsync(source);
        else
            _ = CloseAsync(source);
    }

    private async Task KeepReadyAsync(IVideoSource source)
    {
        await standbyGate.WaitAsync();
        try
        {
            // The same tests as opening a standby camera, under the gate: another copy may already
            // be held, or the camera may have been picked again while this one was being released.
            if (monitoring && !shutDown && !standby.ContainsKey(source.Id) && !IsBusy(source.Id))
            {
                source.Standby = true;
                source.Failed += _ => DropStandbyAsync(source);
                standby[source.Id] = source;
                return;
            }
        }
        finally { standbyGate.Release(); }
        await CloseAsync(source);
    }

    public async Task AddMediaAsync(IReadOnlyList<string> paths, bool remember = true)
    {
        // Paths already in the strip or already opening are skipped, compared without case as
        // Windows paths are, so adding the same file twice opens it once.
        var fresh = paths.Where(path => !Media.Any(item => string.Equals(item.FilePath, path, StringComparison.OrdinalIgnoreCase)) && !Preparing.Contains(path, StringComparer.OrdinalIgnoreCase)).ToList();
        lock (preparing) preparing.AddRange(fresh);
        Changed?.Invoke();
        foreach (var path in fresh)
        {
            try
            {
                var item = await MediaItem.OpenAsync(path, video.Width, video.Height);
                if (item is VideoMedia clip) clip.Loop = StudioPreferences.Current.LoopingMedia.Contains(path, StringComparer.OrdinalIgnoreCase);
                lock (media) media.Add(item);
                Log.Info(
                    "Added to the strip: "
                        + Path.GetExtension(path).TrimStart('.').ToLowerInvariant()
                        + " "
                        + (item.Detail.Length > 0 ? "(" + item.Detail + ")" : "")
                );
            }
            catch (Exception error)
            {
                Log.Warn($"Couldn't add {Path.GetExtension(path)} media: {error.Message}");
                Show(new StudioNotice($"Couldn't add {Path.GetFileName(path)}: {error.Message}", Warning: true));
            }
            finally { lock (preparing) preparing.Remove(path); Changed?.Invoke(); }
        }
        if (remember) RememberMedia();
        Changed?.Invoke();
    }

    public async Task RemoveMediaAsync(string id)
    {
        var item = Media.FirstOrDefault(b => b.Id == id);
        if (item is null) return;
        // Never leave viewers seeing a source that's about to be disposed.
        if ((SwitchingToCameraId ?? OnAirCameraId) == id) if (BestCamera() is { } camera) await SelectCameraAsync(camera.Id, remember: false);
        lock (media) media.Remove(item);
        RememberMedia();
        Changed?.Invoke();
        await item.DisposeAsync();
    }

    public MediaItem? OnAirMedia => Media.FirstOrDefault(item => item.Id == OnAirCameraId);
    private VideoMedia? VideoFor(string? id) => Media.FirstOrDefault(item => item.Id == (id ?? OnAirCameraId)) as VideoMedia;

    public async Task TogglePlayAsync(string? id = null)
    {
        var video = VideoFor(id);
        if (video is null) return;
        if (video.Playing) await video.PauseAsync();
        else
        {
            await video.PlayAsync();
            // Playing something that isn't on air puts it there — playing is a request to be on air.
            if (OnAirCameraId != video.Id && SwitchingToCameraId != video.Id) await SelectCameraAsync(video.Id);
        }
        Changed?.Invoke();
    }

    public async Task SkipAsync(double seconds, string? id = null)
    {
        var video = VideoFor(id);
        if (video is null) return;
        await video.SeekAsync(video.Position + seconds);
        Changed?.Invoke();
    }

    public async Task SeekAsync(double seconds, string? id = null)
    {
        var video = VideoFor(id);
        if (video is null) return;
        await video.SeekAsync(seconds);
        Changed?.Invoke();
    }

    public void SetLoop(bool on, string? id = null)
    {
        var video = VideoFor(id);
        if (video is null || video.Loop == on) return;
        video.Loop = on;
        Log.Info("Loop " + (on ? "on" : "off"));
        RememberMedia();
        Changed?.Invoke();
    }

    public async Task TurnPageAsync(int direction, string? id = null)
    {
        if (Media.FirstOrDefault(item => item.Id == (id ?? OnAirCameraId)) is not PdfMedia pdf) return;
        await (direction > 0 ? pdf.NextAsync() : pdf.PreviousAsync());
        Changed?.Invoke();
    }

    // Everything the strip still holds outlives the app on purpose — a sequence you set up once should be there tomorrow.
    private void RememberMedia() {
        if (SkipSavedMedia) return;
        StudioPreferences.Current.MediaFiles = [.. Media.Select(item => item.FilePath)];
        StudioPreferences.Current.LoopingMedia = [.. Media.OfType<VideoMedia>().Where(clip => clip.Loop).Select(clip => clip.FilePath)];
        StudioPreferences.Current.Save();
    }

    // Cycles through the cameras in tile order.
    public void SelectNextCamera()
    {
        var cameras = Cameras.Where(c => synthetic || c.Kind != CameraKind.Synthetic).ToList();
        if (cameras.Count < 2) return;
        // When neither id is in the list, FindIndex gives −1 and the cycle starts at the first
        // tile, since (−1 + 1) % n = 0.
        var index = cameras.FindIndex(c => c.Id == (SelectedCameraId ?? OnAirCameraId));
        // Example: with 3 tiles and the last one selected, (2 + 1) % 3 = 0 wraps around to the
        // first.
        _ = SelectCameraAsync(cameras[(index + 1) % cameras.Count].Id);
    }

    public string? ScreenShareName => screenShare?.Name;

    // Starts is not the same as goes on air, so the share is cut to like any other source.
    // A share that replaces another one remembers the camera from before the first.
    public async Task ShareScreenAsync(ScreenShare share)
    {
        var previous = screenShare;
        if (previous is null)
        {
            var current = SwitchingToCameraId ?? OnAirCameraId ?? SelectedCameraId;
            // Only the first share in a chain records the camera to go back to; a share replacing
            // another keeps the one from before the first.
            if (current != "screen-share") cameraBeforeShare = current;
        }
        screenShare = share;
        // The check against the current share stops an old share's late Ended event from ending
        // the share that replaced it.
        share.Ended += reason => { if (screenShare == share) EndScreenShare(reason); };
        // The share it replaces stops either way, even when this one ended already.
        if (previous is not null) _ = Task.Run(previous.Dispose);
        // Checked after the handler is attached, so a share that ended before or during the attach
        // is still handled once.
        if (share.EndedReason is { } already) { EndScreenShare(already); return; }   // ended while the picker was still open
        Changed?.Invoke();
        await SelectCameraAsync("screen-share", remember: false);
    }

    public void StopScreenShare() => EndScreenShare(null);

    // If the share finished on air, go back to the camera that was up before (or whatever's best).
    private void EndScreenShare(string? reason)
    {
        var share = screenShare;
        if (share is null) return;
        screenShare = null;
        if ((SwitchingToCameraId ?? OnAirCameraId ?? SelectedCameraId) is "screen-share")
        {
            // Go back to the camera that was up before, or whatever's best.
            if ((Cameras.FirstOrDefault(c => c.Id == cameraBeforeShare) ?? BestCamera()) is { } camera) _ = SelectCameraAsync(camera.Id, remember: false);
            else { SelectedCameraId = null; video.Clear(); }    // nothing left: black until something is chosen
        }
        cameraBeforeShare = null;
        // A capture stop can block for a moment — keep it off the UI thread.
        _ = Task.Run(share.Dispose);
        if (reason is not null) Show(new StudioNotice(reason));
        Changed?.Invoke();
    }

    private void OnSwitchFailed(IVideoSource? source, string reason)
    {
        // Marked so that when the program later releases it, OnReleased closes it instead of
        // holding it open in the strip.
        if (source is not null) lock (failedSources) failedSources.Add(source);
        var text = source is null ? reason : $"Couldn't switch to {source.Name}. {reason}";
        Log.Warn(text);
        // A failed cut leaves the last source on air, and the selection goes back to match it.
        SelectedCameraId = OnAirCameraId;   // show what's really on air
        Show(new StudioNotice(text, Warning: true));
    }

    // A capture that stops sending video is a hiccup, not a termination — counted
    // over a minute so a driver that keeps stopping still falls to the real failure.
    private void OnCameraStalled(IVideoSource source) {
        if (source.Id == "screen-share" || source is MediaItem) return;
        var key = source.Id;
        // Each stall adds one to the count and a timer takes it off a minute later; the fourth
        // stall within that minute is treated as a failure.
        int stalls;
        lock (reopenings) stalls = reopenings[key] = reopenings.GetValueOrDefault(key) + 1;
        if (stalls > 3) { OnCameraFailed(source, "It stopped sending video."); return; }
        // The count is floored at zero. The decrement runs on a pool thread while stalls are
        // counted on the video side, so both take the lock.
        _ = Task.Delay(60_000).ContinueWith(_ => { lock (reopenings) reopenings[key] = Math.Max(0, reopenings.GetValueOrDefault(key) - 1); });
        Log.Info($"Reopening {source.Name}");
        Show(new StudioNotice($"Reopening {source.Name}"));
        _ = ReopenAsync(key);
    }

    // If auto-failover is on, jump to the next best camera and remember where we came from,
    // so the technician can be put back on their chosen camera as soon as it comes back.
    private void OnCameraFailed(IVideoSource source, string reason)
    {
        lock (failedSources) failedSources.Add(source);
        Log.Warn($"{source.Name} failed: {reason}");
        if (StudioPreferences.Current.AutoFailover && BestCamera(except: source.Id) is { } next)
        {
            // Set only when failing over to another camera, so OnDevicesChanged offers the way
            // back only after an automatic switch.
            failedOverFrom = source.Id;
            Show(new StudioNotice($"{source.Name} stopped — switched to {next.Name}.", Warning: true));
            _ = SelectCameraAsync(next.Id, remember: false);
        }
        else
        {
            // Cleared, as ReopenAsync does, so picking this camera again once it is back opens it afresh.
            SelectedCameraId = null;
            Show(new StudioNotice($"{source.Name} stopped. Choose another camera.", Warning: true));
        }
    }

    private void OnDevicesChanged()
    {
        // A camera that came back by name is the camera the technician always wanted.
        if (failedOverFrom is not null && Cameras.Any(c => c.Id == failedOverFrom))
        {
            var back = Cameras.First(c => c.Id == failedOverFrom);
            failedOverFrom = null;
            Show(new StudioNotice($"{back.Name} is back.", ActionTitle: "Switch Back", Action: () => _ = SelectCameraAsync(back.Id), Seconds: 15));
        }
        // Nothing on air and nothing on its way: put the best camera up.
        var reselectNeeded = OnAirCameraId is null && SwitchingToCameraId is null;
        if (reselectNeeded && BestCamera() is { } newDefault) _ = SelectCameraAsync(newDefault.Id);
        // Following the system default: reopen when the default device is no longer the one in
        // use.
        if (SelectedMicId is null && SystemMicrophone?.Id != mic?.Id) _ = OpenMicAsync();
        // The one you chose came back — take it rather than staying on whatever was left.
        if (SelectedMicId is not null && mic is null && Microphones.Any(m => m.Id == SelectedMicId)) _ = OpenMicAsync();
        Changed?.Invoke();
    }

    // null means the system microphone and follows device changes.
    public Task SelectMicrophoneAsync(string? id)
    {
        SelectedMicId = id;
        if (id != SyntheticMicrophone.Device.Id)
        {
            StudioPreferences.Current.MicId = id;
            StudioPreferences.Current.Save();
        }
        return OpenMicAsync();
    }

    private async Task OpenMicAsync()
    {
        var wanted = SelectedMicId is null ? SystemMicrophone : Microphones.FirstOrDefault(m => m.Id == SelectedMicId) ?? SystemMicrophone;
        // When the wanted microphone is already open nothing happens, so repeated device-change
        // events don't reopen it.
        if (wanted is null || wanted.Id == mic?.Id) return;
        IAudioSource source;
        try
        {
            source = wanted.Id == SyntheticMicrophone.Device.Id
                ? (IAudioSource)new SyntheticMicrophone()
                : await Task.Run(() => MicCapture.Start(wanted.Id));   // ActivateAudioInterfaceAsync is slow
            MicDenied = false;
        }
        catch (MicAccessDeniedException) { MicDenied = true; Log.Warn("Microphone access denied"); Changed?.Invoke(); return; }
        catch (Exception error) { Show(new StudioNotice($"Couldn't use {wanted.Name}. {error.Message}", Warning: true)); return; }
        var previous = mic;
        // Silence until the device starts talking — someone's first second is not ours.
        audio.BeginSplice();
        // Buffers are placed only while this source is still the current microphone; a replaced
        // one that is still winding down adds nothing.
        source.Buffer += (time, samples) => { if (mic == source) audio.Place(time, samples); };
        source.Failed += reason => OnMicFailed(source, reason);
        // The new source becomes current before the old one is disposed, so the mix is never left
        // with no microphone set in between.
        mic = source;
        previous?.Dispose();
        Changed?.Invoke();
    }

    private void OnMicFailed(IAudioSource source, string reason)
    {
        // A failure from a microphone already replaced is ignored.
        if (mic != source) return;
        mic = null;
        source.Dispose();
        // Prefer the real default over whatever else happens to be listed first —
        // unplugging someone's headset quietly speaking through a stereo mix the
        // driver invented is not better than telling them and waiting.
        var fallback = SystemMicrophone is { } system && system.Id != source.Id ? system : Microphones.FirstOrDefault(m => m.Id != source.Id);
        if (fallback is not null)
        {
            Show(new StudioNotice($"{source.Name} stopped — now using {fallback.Name}.", Warning: true));
            // When the fallback is the system default, going back to null keeps following the
            // default through later device changes.
            SelectedMicId = fallback.Id == SystemMicrophone?.Id ? null : fallback.Id;
            _ = OpenMicAsync();
        }
        else Show(new StudioNotice($"{source.Name} stopped. The stream continues without sound until a microphone is available.", Warning: true));
        Changed?.Invoke();
    }

    private void OnMicStalled() {
        var source = mic;
        if (source is null) return;
        Log.Warn($"{source.Name} stopped sending sound; reopening it");
        mic = null;
        source.Dispose();
        _ = OpenMicAsync();
    }

    // Not while broadcasting: the program is rebuilt at the new size and the sources
    // are reopened for it.
    public async Task SetResolutionAsync(int height)
    {
        // The program size can't change mid-stream; the publisher was built for the current width
        // and height.
        if (IsBroadcasting || height == programHeight) return;
        programHeight = height;
        StudioPreferences.Current.Resolution = height == 720 ? "720p" : "1080p";
        StudioPreferences.Current.Save();
        var previous = video;
        // The new program is built before the old one is disposed, so frames always have a program
        // to go to.
        video = CreateProgramVideo(height);
        previous.Dispose();
        await CloseStandbyAsync();   // they were opened for the old mixer's size
        foreach (var item in Media) await item.ResizeAsync(video.Width, video.Height);
        // Clearing the selection first gets past the same-camera check at the start of
        // SelectCameraAsync, so the camera reopens at the new size.
        if (SelectedCameraId is { } id) { SelectedCameraId = null; await SelectCameraAsync(id, remember: false); }
        Changed?.Invoke();
    }

    // The cameras held open were opened for the old framing, so they are closed and the
    // selected one is opened again.
    public void SetFraming(Framing framing)
    {
        video.Framing = framing;
        _ = CloseStandbyAsync();
        StudioPreferences.Current.Framing = framing;
        StudioPreferences.Current.Save();
        if (SelectedCameraId is { } id) { SelectedCameraId = null; _ = SelectCameraAsync(id, remember: false); }
    }

    public void SetDissolve(bool dissolve)
    {
        video.Dissolve = dissolve;
        StudioPreferences.Current.Dissolve = dissolve;
        StudioPreferences.Current.Save();
    }

    public void GoLive()
    {
        if (IsBroadcasting || shutDown) return;
        var server = rtmpOverride ?? Event.RtmpServer;
        Problem = null;
        // The publisher is fixed to the program size at go-live, which is why SetResolutionAsync
        // refuses while broadcasting.
        publisher = new Publisher(server, Event.StreamKey, video.Width, video.Height, PreferredCodec);
        publisher.Changed += OnPublisherChanged;
        publisher.Stats += stats => { Stats = stats; Changed?.Invoke(); };
        publisher.Start();
        Power.KeepAwake(true);
        if (StudioPreferences.Current.RecordLocally && Environment.GetEnvironmentVariable("WELDERIX_RECORD_LOCALLY") != "0")
            _ = StartRecordingAsync();
    }

    // A local copy of the broadcast, tied to the publisher that was current when it began.
    private async Task StartRecordingAsync()
    {
        var broadcast = publisher;
        var (local, problem) = await LocalRecorder.StartAsync(Event.Title, PreferredCodec, video.Width, video.Height);
        if (problem is not null) Show(new StudioNotice(problem, Warning: true));
        // Gone off air while it was opening — don't start adding frames to a stopped stream.
        if (local is null) return;
        // If the stream stopped, or a new one started, while the file was opening, the recorder is
        // closed and never attached to it.
        if (publisher is null || publisher != broadcast || recorder is not null) { await Task.Run(local.Dispose); return; }
        recorder = local;
        Changed?.Invoke();
    }

    // The file isn't done until the container is finished, and that can take a moment —
    // never on the thread that is still sending frames.
    private async Task FinishRecordingAsync()
    {
        var finished = recorder;
        if (finished is null) return;
        // Cleared before finishing, so the frame and audio handlers stop writing to the file
        // before it is closed.
        recorder = null;
        var problem = await Task.Run(finished.Finish);
        if (problem is null)
        {
            var path = finished.FilePath;
            Show(new StudioNotice($"Saved a copy of your stream: {finished.FileName}", ActionTitle: "Show in Folder", Action: () => Process.Start("explorer.exe", $"/select,\"{path}\""), Seconds: 20));
        }
        else Show(new StudioNotice($"The local copy couldn't be saved: {problem}", Warning: true));
        Changed?.Invoke();
    }

    public async Task StopLiveAsync()
    {
        var current = publisher;
        if (current is null) return;
        // The publisher is stopped and cleared before the recording finishes, and only then does
        // the status go back to Ready.
        await current.StopAsync();
        current.Dispose();
        publisher = null;
        await FinishRecordingAsync();
        Stats = null;
        Power.KeepAwake(false);
        poller?.Cancel();
        SetStatus(StudioStatus.Ready);
    }

    private void OnPublisherChanged()
    {
        var current = publisher;
        // Events from a publisher already stopped are ignored because StopLiveAsync has cleared
        // it.
        if (current is null) return;
        Problem = current.Problem;
        var status = current.State switch
        {
            PublisherState.Connecting => StudioStatus.Connecting,
            PublisherState.Live => StudioStatus.Live,
            PublisherState.Reconnecting => StudioStatus.Reconnecting,
            PublisherState.Stopping => StudioStatus.Stopping,
            _ => StudioStatus.Ready
        };
        if (status == StudioStatus.Live)
        {
            WentLive = true;
            StartPolling();   // follows edits made elsewhere
        }
        SetStatus(status);
    }

    private void SetStatus(StudioStatus status)
    {
        var changed = status != Status;
        Status = status;
        Changed?.Invoke();
        if (changed) StatusChanged?.Invoke(status);
    }

    // Slow checks of the event, so edits made elsewhere reach the studio while live.
    private void StartPolling()
    {
        // The fake stream server has no event to follow — polling it only buys errors in the log.
        if (rtmpOverride is not null) return;
        // The previous poll loop is cancelled first, so reconnects that go Live again don't start
        // a second loop.
        poller?.Cancel();
        poller = new CancellationTokenSource();
        var token = poller.Token;
        _ = Task.Run(async () =>
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            while (!token.IsCancellationRequested)
            {
                try
                {
                    var json = await http.GetStringAsync(AppConfig.WebAppUrl("/api/events/" + Event.StreamKey), token);
                    if (System.Text.Json.Nodes.JsonNode.Parse(json) is System.Text.Json.Nodes.JsonObject obj) UpdateEvent(obj);
                }
                catch (Exception error) when (!token.IsCancellationRequested)
                {
                    Log.Info($"Event status unavailable: {error.Message}");
                }
                // Every 10 seconds; cancelling during the wait ends the loop quietly.
                try { await Task.Delay(10_000, token); } catch (OperationCanceledException) { return; }
            }
        }, token);
    }

    public void UpdateEvent(System.Text.Json.Nodes.JsonObject update)
    {
        Event = Event.Merge(update);
        Changed?.Invoke();
    }

    public void Show(StudioNotice notice)
    {
        Log.Info($"Notice: {notice.Text}{(notice.ActionTitle is null ? "" : $" [{notice.ActionTitle}]")}");
        Notice = notice;
        Changed?.Invoke();
        // A notice is cleared only if it is still the one shown, so a later notice keeps its full
        // time on screen.
        _ = Task.Delay(TimeSpan.FromSeconds(notice.Seconds)).ContinueWith(_ => { if (Notice == notice) { Notice = null; Changed?.Invoke(); } });
    }

    public void DismissNotice() { Notice = null; Changed?.Invoke(); }

    public async ValueTask DisposeAsync()
    {
        // Runs once. It sets shutDown first so the strip's background work stops opening cameras.
        if (shutDown) return;
        shutDown = true;
        Microsoft.Win32.SystemEvents.PowerModeChanged -= OnPowerModeChanged;
        // Hiding the strip stops its timer before the held cameras are closed.
        ShowAllCameras(false);
        await CloseStandbyAsync();
        foreach (var item in Media) await item.DisposeAsync();
        var share = screenShare; screenShare = null;
        if (share is not null) await Task.Run(share.Dispose);
        // Stopping the stream also finishes any local recording before the program and devices go
        // away.
        await StopLiveAsync();
        poller?.Cancel();
        audioTicker.Dispose();
        video.Dispose();
        mic?.Dispose(); mic = null;
        devices.Dispose();
        Log.Info("Studio closed");
        var logFile = SessionLog.End();
        if (!synthetic) SessionLog.UploadInBackground(logFile, Event.LogUploadToken);
    }

    // During a stream, sleeping or hibernating kills the RTMP connection — worth a line
    // in the log, because "the stream dropped" and "the PC slept" look identical later.
    private void OnPowerModeChanged(object? sender, Microsoft.Win32.PowerModeChangedEventArgs e)
    {
        if (e.Mode == Microsoft.Win32.PowerModes.Suspend) Log.Warn(IsBroadcasting ? "The PC is going to sleep while live" : "The PC is going to sleep");
        else if (e.Mode == Microsoft.Win32.PowerModes.Resume) Log.Info("The PC woke up");
    }
}
