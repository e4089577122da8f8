/*
 * Drives the Studio window by turning the engine's state into the status pill, toolbar buttons,
 * level meter, preview picture and strip of tiles, and by turning clicks, menus and keyboard
 * shortcuts into calls on the engine. Engine changes come in through Changed and are folded into
 * one Refresh on the dispatcher, while a one-second clock also calls Refresh so the elapsed time
 * and short-lived states keep moving. Preview frames arrive as NV12 bytes, are converted to BGRA
 * on the thread pool, and are written into one WriteableBitmap that the big preview, the on-air
 * tile and the floating preview all share. Faster timers redraw tile thumbnails and the video
 * position. Only one Studio is open at a time, reached through Current. Closing is held back until
 * the engine is disposed, and then the window closes itself and raises StudioClosed.
 */
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using Brushes = System.Windows.Media.Brushes;
using ColorConverter = System.Windows.Media.ColorConverter;
using MessageBox = System.Windows.MessageBox;
using ToolTip = System.Windows.Controls.ToolTip;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace WeldeRix;

/// <summary>
/// The Studio: a program preview, a strip of cameras under it, and a toolbar — microphone, Mute, Cameras, Share,
/// Event Link and Settings. The engine behind it keeps the stream running while you switch cameras or give a presentation.
/// </summary>
public partial class StudioWindow : Window
{
    /// <summary>
    /// Brushes are frozen once and shared as statics. Paint compares brushes by reference, so its
    /// cache only skips work when the same instance is passed each time.
    /// </summary>
    private static readonly Brush LiveRed = Frozen(System.Windows.Media.Color.FromRgb(0xE0, 0x29, 0x1F));
    private static readonly Brush StartRed = Frozen(System.Windows.Media.Color.FromRgb(0xF7, 0x40, 0x24));
    private static readonly Brush Orange = Frozen(System.Windows.Media.Color.FromRgb(0xFF, 0x95, 0x00));
    private static readonly Brush Grey = Frozen(System.Windows.Media.Color.FromArgb(0x24, 0x80, 0x80, 0x80));
    private static readonly Brush OrangeTint = Frozen(System.Windows.Media.Color.FromArgb(0x2E, 0xFF, 0x95, 0x00));
    private static readonly Brush Unlit = Frozen(System.Windows.Media.Color.FromArgb(0x2E, 0x80, 0x80, 0x80));
    private static readonly Brush SharingBlue = Frozen(System.Windows.Media.Color.FromRgb(0x00, 0x67, 0xC0));
    private static readonly Brush LoopOn = Frozen(System.Windows.Media.Color.FromArgb(0x33, 0xFF, 0xFF, 0xFF));

    /// <summary>
    /// Sixteen segments of the microphone level meter and three signal-strength bars. The
    /// constructor creates them once and Refresh only changes their Fill.
    /// </summary>
    private readonly Rectangle[] meter = new Rectangle[16];
    private readonly Rectangle[] bars = new Rectangle[3];
    private readonly StudioEngine engine;
    private readonly DispatcherTimer clock;
    /// <summary>
    /// Ticks every 100 ms while the strip is shown and calls RefreshTiles with pictures set, which
    /// is what lets thumbnails of cameras that aren't on air be converted again. Refreshes driven
    /// by engine changes alone don't redraw them.
    /// </summary>
    private readonly DispatcherTimer tileClock = new() { Interval = TimeSpan.FromMilliseconds(100) };
    /// <summary>
    /// Tiles are keyed by camera id, so a camera keeps its tile and thumbnail bitmap across
    /// refreshes even when the camera list is reordered.
    /// </summary>
    private readonly Dictionary<string, Tile> tiles = new();
    /// <summary>
    /// Runs only while an on-air video is playing, so the time text and seek slider advance between
    /// engine changes.
    /// </summary>
    private readonly DispatcherTimer mediaClock = new() { Interval = TimeSpan.FromMilliseconds(250) };
    /// <summary>
    /// A one-shot delay after the window is deactivated, so the floating-preview decision is made
    /// once focus has settled on whatever took it.
    /// </summary>
    private readonly DispatcherTimer floatingCheck = new() { Interval = TimeSpan.FromMilliseconds(300) };
    /// <summary>
    /// The colour Paint last applied to each button (the fill, or the text brush when there is no
    /// fill). It lets Paint skip rebuilding resources on the refresh that runs every second.
    /// </summary>
    private readonly Dictionary<ButtonBase, Brush?> painted = new();
    /// <summary>
    /// Shared by PreviewImage, the on-air tile and the floating preview. ShowPreview creates it
    /// again only when the converted size changes.
    /// </summary>
    private WriteableBitmap? preview;
    /// <summary>
    /// previewPending and refreshPending are 0/1 flags changed only through Interlocked. The first
    /// drops incoming frames while one is still being converted or written, and the second folds a
    /// burst of engine changes into one queued Refresh.
    /// </summary>
    private int previewPending;
    private int refreshPending;
    /// <summary>
    /// closingConfirmed skips the stop-streaming question. shuttingDown marks an engine shutdown in
    /// progress, and shutdownDone lets the final Close go through.
    /// </summary>
    private bool closingConfirmed;
    private bool shutdownDone;
    private bool shuttingDown;
    /// <summary>
    /// True while the window picker is open, so any Refresh in that time keeps this window out of
    /// capture even though nothing is shared yet.
    /// </summary>
    private bool picking;
    /// <summary>
    /// The capture exclusion last applied, so HideFromCapture only calls into the system when the
    /// wanted state changes.
    /// </summary>
    private bool hiddenFromCapture;
    /// <summary>
    /// UTC time until which the Event Link button reads "Copied". The one-second clock turns it
    /// back afterwards.
    /// </summary>
    private DateTime copiedUntil;
    /// <summary>
    /// True while the seek slider is held down, so playback updates don't drag the thumb away from
    /// the pointer.
    /// </summary>
    private bool seeking;
    private FloatingPreview? floating;
    /// <summary>
    /// The Add and Share tiles are created on first use and then reused. The dictionary below holds
    /// one spinner tile for each file path the engine is still preparing.
    /// </summary>
    private Border? addTile;
    private Border? shareTile;
    private readonly Dictionary<string, Border> preparingTiles = new();
    /// <summary>
    /// Id of the on-air camera whose tile was last scrolled into view, so the strip scrolls once
    /// per switch rather than on every refresh. It is reset when the strip is hidden, so showing
    /// the strip again scrolls back to the on-air tile.
    /// </summary>
    private string? scrolledTo;

    /// <summary>
    /// The single open Studio. Open replaces it, and OnClosing clears it only while it still points
    /// at the window that is closing.
    /// </summary>
    internal static StudioWindow? Current { get; private set; }
    internal StudioEngine Engine => engine;
    /// <summary>Closing the Studio always reports back: the window never closes while the camera and microphone are still live.</summary>
    internal event Action<StudioEvent, bool>? StudioClosed;
    /// <summary>
    /// Shared by camera, Add, Share and spinner tiles so every tile in the strip lines up.
    /// </summary>
    private const double TileHeight = 136;

    /// <summary>One camera (or an added picture, video or PDF) as a tile in the strip under the preview.</summary>
    private sealed class Tile
    {
        /// <summary>
        /// Frame is the clickable border placed in the strip. Picture shows either Bitmap or, while
        /// the camera is on air, the shared preview bitmap.
        /// </summary>
        public required Border Frame;
        public required Image Picture;
        public required TextBlock Label;
        public required TextBlock Detail;
        /// <summary>
        /// Bitmap is the tile's own thumbnail, and Shown is the frame last converted into it, so an
        /// unchanged thumbnail isn't converted again.
        /// </summary>
        public WriteableBitmap? Bitmap;
        public VideoFrame? Shown;
        /// <summary>On a video tile: whether it's playing, and the markers for sound and looping.</summary>
        public TextBlock? PlayIcon;
        public TextBlock? SoundBadge;
        public TextBlock? LoopBadge;
    }

    /// <summary>
    /// The constructor is private, so inside this class Open is the only place that makes a Studio
    /// and sets Current.
    /// </summary>
    private StudioWindow(StudioEvent studioEvent, bool syntheticSources, string? rtmpOverride)
    {
        InitializeComponent();
        // The engine is created before any handler is attached, so every event below has an engine
        // to read.
        engine = new StudioEngine(studioEvent, syntheticSources, rtmpOverride);
        for (int i = 0; i < meter.Length; i++)
        {
            // Segments are 5 px wide with a 2 px gap and start unlit.
            meter[i] = new Rectangle { Width = 5, Height = 16, Margin = new Thickness(0, 0, 2, 0), RadiusX = 1, RadiusY = 1, Fill = Unlit };
            LevelMeter.Children.Add(meter[i]);
        }
        for (int i = 0; i < bars.Length; i++)
        {
            // Each bar is 4 px taller than the one before it, giving heights 5, 9 and 13, and all
            // are aligned to the bottom.
            bars[i] = new Rectangle { Width = 4, Height = 5 + i * 4, Margin = new Thickness(0, 0, 2, 0), VerticalAlignment = VerticalAlignment.Bottom, Fill = Unlit };
            SignalBars.Children.Add(bars[i]);
        }
        // Restores size and position saved under "Studio", falling back to 1120×780. OnClosing
        // saves under the same key.
        WindowPlacement.Restore(this, "Studio", 1120, 780);

        // Changed goes through ScheduleRefresh, so changes raised on any thread end up as one
        // Refresh on the UI thread.
        engine.Changed += ScheduleRefresh;
        engine.Preview += OnPreview;
        // The one-second tick keeps the elapsed time, the "Copied" state and the other time-based
        // text moving without any engine change.
        clock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        clock.Tick += (_, _) => Refresh();
        clock.Start();

        // PreviewKeyDown tunnels, so shortcuts are seen before the focused control can act on keys
        // such as Space or the arrows.
        PreviewKeyDown += OnKey;
        Closing += OnClosing;
        // The floating preview is a window of its own, so it is closed together with the Studio.
        Closed += (_, _) => floating?.Close();
        // Coming back to the Studio hides the floating preview straight away.
        Activated += (_, _) => UpdateFloating();
        // Restarting the timer means only the last deactivation in a quick series leads to a
        // check.
        Deactivated += (_, _) => { floatingCheck.Stop(); floatingCheck.Start(); };
        mediaClock.Tick += (_, _) => RefreshMediaControls();
        // The player controls are fully opaque while the pointer is over the preview and dim to
        // 0.55 when it leaves.
        PreviewArea.MouseEnter += (_, _) => MediaControls.Opacity = 1;
        PreviewArea.MouseLeave += (_, _) => MediaControls.Opacity = 0.55;
        // Stops itself before checking, which turns the repeating timer into a one-shot delay.
        floatingCheck.Tick += (_, _) => { floatingCheck.Stop(); UpdateFloating(); };
        StateChanged += (_, _) => UpdateFloating();
        tileClock.Tick += (_, _) => RefreshTiles(pictures: true);
        // Shows the first state, starts the engine, and only after that applies the saved choice
        // to show all cameras, which also tells the engine through ShowAllCameras.
        Loaded += async (_, _) =>
        {
            Refresh();
            await engine.StartAsync();
            ShowAllCameras(StudioPreferences.Current.ShowAllCameras);
        };
        // Fills the text and buttons before the window is first shown.
        Refresh();
    }

    /// <summary>Opens the Studio for an event, or brings the one already open (switching events first asks to stop).</summary>
    internal static StudioWindow? Open(StudioEvent studioEvent, Window owner, bool syntheticSources = false, string? rtmpOverride = null)
    {
        // With a Studio already open, the same stream key reuses it, a live broadcast of another
        // event refuses with null, and otherwise the old window is closed without asking before a
        // new one is opened.
        if (Current is { } existing)
        {
            if (existing.engine.Event.StreamKey == studioEvent.StreamKey)
            {
                existing.BringForward();
                return existing;
            }

            if (existing.engine.IsBroadcasting)
            {
                MessageBox.Show(owner ?? existing, "Stop that stream in the Studio window before going live with another event.",
                    $"You're already live with “{existing.engine.Event.Title}”", MessageBoxButton.OK, MessageBoxImage.Warning);
                existing.BringForward();
                return null;
            }

            // The old window's shutdown continues asynchronously after Close. The new window
            // becomes Current at once, and the old OnClosing leaves Current alone because it no
            // longer points at the old window.
            existing.closingConfirmed = true;
            existing.Close();
        }

        StudioWindow window = new(studioEvent, syntheticSources, rtmpOverride);
        Current = window;
        window.Show();
        return window;
    }

    private void BringForward()
    {
        // A minimized window is restored first so it can be seen once activated.
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }

        Activate();
        // Activate alone won't raise the window if the app that's frontmost refuses focus.
        Topmost = true;
        Topmost = false;
    }

    private void ScheduleRefresh()
    {
        // Only the first call since the last Refresh queues work, and later calls return at once.
        // For example, ten engine changes in a burst lead to a single Refresh at Background
        // priority.
        if (Interlocked.Exchange(ref refreshPending, 1) == 1)
        {
            return;
        }

        // The flag is cleared before Refresh runs, so a change raised during Refresh queues
        // another pass instead of being lost.
        Dispatcher.BeginInvoke(new Action(() => { Interlocked.Exchange(ref refreshPending, 0); Refresh(); }), DispatcherPriority.Background);
    }

    private void Refresh()
    {
        // Sets every control from the current engine state. It runs on each engine change and each
        // second, so running it again with nothing changed shows the same thing.
        StudioEvent current = engine.Event;
        Title = $"Studio — {current.Title}";
        TitleText.Text = current.Title;
        SubtitleText.Text = $"{engine.ProgramHeight}p · 30 fps · {(engine.Codec == VideoCodec.Hevc ? "HEVC" : "H.264")}";

        (string text, Brush pill, Brush dot, Brush textBrush) = engine.Status switch
        {
            StudioStatus.Starting => ("Starting…", Grey, Brushes.Gray, SystemColors.ControlTextBrush),
            StudioStatus.Ready => ("Ready", Grey, Brushes.Gray, SystemColors.ControlTextBrush),
            StudioStatus.Connecting => ("Connecting…", OrangeTint, Orange, SystemColors.ControlTextBrush),
            StudioStatus.Reconnecting => (engine.Attempt > 1 ? $"Reconnecting… ({engine.Attempt})" : "Reconnecting…", OrangeTint, Orange, SystemColors.ControlTextBrush),
            StudioStatus.Live => ($"{(current.IsTest ? "TEST" : "LIVE")} {Elapsed()}", LiveRed, Brushes.White, Brushes.White),
            _ => ("Stopping…", Grey, Brushes.Gray, SystemColors.ControlTextBrush),
        };
        // From the switch above: Starting and Ready look the same, Connecting and Reconnecting are
        // orange, and Reconnecting shows the attempt number from the second attempt on. Live turns
        // the pill red with TEST or LIVE and the elapsed time, and any other status reads
        // "Stopping…".
        StatusText.Text = text;
        StatusPill.Background = pill;
        StatusDot.Fill = dot;
        StatusText.Foreground = textBrush;

        // The badge and its tooltip follow whether the engine reports a recording name.
        RecordingBadge.Visibility = engine.RecordingName != null ? Visibility.Visible : Visibility.Collapsed;
        RecordingBadge.ToolTip = engine.RecordingName != null ? $"Recording a copy to Videos › WeldeRix › {engine.RecordingName}" : null;

        bool live = engine.Status == StudioStatus.Live;
        // Viewers, and how good the signal is, only mean something on the air: before that the badge and the signal
        // readings simply aren't there.
        LiveStats.Visibility = live ? Visibility.Visible : Visibility.Collapsed;
        // The "N0" format adds group separators, so 12345 shows as "12,345" in an English culture.
        ViewersText.Text = current.LiveViewers.ToString("N0");

        // With no stats the upload text, bars and tooltip keep their last values.
        if (engine.Stats is { } stats)
        {
            // Upload arrives in kbps, so 1800 shows as "1.8 Mbps", and 0 shows a dash.
            UploadText.Text = stats.UploadKbps > 0 ? $"{stats.UploadKbps / 1000.0:0.0} Mbps" : "—";
            // "good" lights three green bars and "fair" two gold ones. Any other value, including
            // an unknown one, lights one orange bar.
            var (lit, color) = stats.Quality switch { "good" => (3, Brushes.LimeGreen), "fair" => (2, Brushes.Gold), _ => (1, Brushes.DarkOrange) };
            for (int i = 0; i < bars.Length; i++)
            {
                bars[i].Fill = i < lit ? color : Unlit;
            }

            LiveStats.ToolTip = $"Upload {stats.UploadKbps} kbps · {(stats.Codec == VideoCodec.Hevc ? "HEVC" : "H.264")} target {stats.TargetKbps} kbps · {stats.Fps} fps" +
                (stats.QueuedKB > 0 ? $" · {stats.QueuedKB} KB waiting" : "");
        }

        switch (engine.Status)
        {
            case StudioStatus.Ready:
                PrimaryButton.Content = current.IsTest ? "Start Test" : "Start";
                // Going live needs at least a camera or a microphone on air, so the button stays
                // disabled with neither.
                PrimaryButton.IsEnabled = engine.OnAirCameraId != null || engine.OnAirMicName != null;
                Paint(PrimaryButton, StartRed);
                PrimaryButton.ToolTip = "Ctrl+Enter";
                break;
            case StudioStatus.Starting:
            case StudioStatus.Stopping:
                PrimaryButton.Content = engine.Status == StudioStatus.Starting ? "Starting…" : "Stopping…";
                PrimaryButton.IsEnabled = false;
                Paint(PrimaryButton, null);
                break;
            default:
                PrimaryButton.Content = "Stop";
                PrimaryButton.IsEnabled = true;
                // Connecting, Reconnecting and Live all land here, and the button reads Stop in
                // red text on the default background.
                Paint(PrimaryButton, null, text: LiveRed);
                PrimaryButton.ToolTip = "Ctrl+.";
                break;
        }

        // The banner follows engine.Problem, and null hides it.
        ProblemBanner.Visibility = engine.Problem != null ? Visibility.Visible : Visibility.Collapsed;
        ProblemText.Text = engine.Problem;

        bool videoSound = engine.VideoSoundOnAir;
        // While a video's sound is on air the microphone label names the video sound instead of a
        // device.
        MicIcon.Text = videoSound ? "\uE767" : "\uE720";
        // Device names are cut to 29 characters plus an ellipsis.
        MicText.Text = videoSound ? "Video sound" : (engine.OnAirMicName != null ? Shorten(engine.OnAirMicName, 29) : "No Microphone");
        MicButton.ToolTip = videoSound ? "Viewers hear the video's sound while it's on air" : "Choose the microphone";

        // Muting shows an empty meter whatever the level. Otherwise the lit count is the level
        // times 16, rounded, so a level of 0.5 lights 8 segments.
        int litSegments = engine.Muted ? 0 : (int)Math.Round(engine.Level * meter.Length);
        for (int i = 0; i < meter.Length; i++)
        {
            double at = (double)i / meter.Length;
            // Colour depends on the segment's position, not on the current level: segments 0 to 10
            // are green, 11 to 13 gold (11/16 = 0.6875 is over 0.65) and 14 and 15 red (14/16 =
            // 0.875 is over 0.85).
            meter[i].Fill = i >= litSegments ? Unlit : at > 0.85 ? Brushes.Red : at > 0.65 ? Brushes.Gold : Brushes.LimeGreen;
        }
        // The button's icon and label are rebuilt as a new panel on every refresh.
        MuteButton.Content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Children =
            {
                new TextBlock { FontFamily = (FontFamily)Resources["Icons"], Text = engine.Muted ? "\uF781" : "\uE720", VerticalAlignment = VerticalAlignment.Center },
                new TextBlock { Text = engine.Muted ? "Unmute" : "Mute", Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center }
            }
        };
        // Red fill while muted, default otherwise. Paint skips the work when nothing changed.
        Paint(MuteButton, engine.Muted ? LiveRed : null);
        MuteButton.ToolTip = engine.Muted ? "Muted: viewers hear nothing from this computer. Click to unmute (Ctrl+Shift+A)" : videoSound ? "Mute the video's sound (Ctrl+Shift+A)" : "Mute the microphone (Ctrl+Shift+A)";

        // The label gives a camera being switched to first, then the on-air camera's name, then
        // "No Camera" when none exist, and otherwise "Camera".
        string? next = engine.SwitchingToCameraId;
        CameraDevice? incoming = next != null ? engine.Cameras.FirstOrDefault(c => c.Id == next) : null;
        string? id = engine.OnAirCameraId;
        CameraDevice? onAir = id != null ? engine.Cameras.FirstOrDefault(c => c.Id == id) : null;
        CameraText.Text = incoming != null ? $"Switching to {incoming.Name}…" : onAir?.Name ?? (engine.Cameras.Count == 0 ? "No Camera" : "Camera");
        // The camera menu is disabled when the engine has no cameras.
        CameraButton.IsEnabled = engine.Cameras.Count > 0;

        // While sharing, the button becomes a blue Stop Sharing button without its chevron.
        bool sharing = engine.ScreenShareName != null;
        ShareText.Text = sharing ? "Stop Sharing" : "Share Screen";
        ShareChevron.Visibility = sharing ? Visibility.Collapsed : Visibility.Visible;
        Paint(ShareButton, sharing ? SharingBlue : null);
        ShareButton.ToolTip = sharing ? "Stop sharing and go back to the camera" : "Show your screen or a window instead of a camera — slides, photos, a video";
        // Keeps the Studio and main window out of capture while sharing or while the picker is
        // open, and lets them be captured again otherwise.
        HideFromCapture(sharing || picking);

        // Copy Link sets copiedUntil two seconds ahead, and the one-second clock brings the label
        // back afterwards.
        bool copied = DateTime.UtcNow < copiedUntil;
        EventLinkText.Text = copied ? "Copied" : current.IsTest ? "Test Link" : "Event Link";
        EventLinkIcon.Text = copied ? "\uE73E" : "\uE71B";
        // The button is disabled when the watch URL is null or empty, and its tooltip shows the
        // URL.
        EventLinkButton.IsEnabled = !string.IsNullOrEmpty(current.WatchUrl);
        EventLinkButton.ToolTip = current.WatchUrl;

        RefreshCenterMessage();
        RefreshNotice();
        RefreshTiles();

        // Mirroring changes only this preview, never what is sent, and it is never applied to a
        // screen share. With no on-air camera the condition still holds, so the preference alone
        // decides.
        bool mirror = StudioPreferences.Current.MirrorPreview && onAir?.Kind != CameraKind.Screen;
        // UpdateFloating reads this transform back to decide whether the floating preview mirrors
        // too.
        PreviewImage.RenderTransform = mirror ? new ScaleTransform(-1, 1) : Transform.Identity;
        RefreshMediaControls();
        UpdateFloating();
    }

    /// <summary>
    /// The player along the foot of the preview — play, pause, time, seek, loop — or, on a presentation, the page turner.
    /// </summary>
    private void RefreshMediaControls()
    {
        // The bar is shown only for an on-air video or PDF. Inside it, the video and page controls
        // are shown for their own kind.
        MediaItem? media = engine.OnAirMedia;
        MediaControls.Visibility = media is VideoMedia || media is PdfMedia ? Visibility.Visible : Visibility.Collapsed;
        VideoControls.Visibility = media is VideoMedia ? Visibility.Visible : Visibility.Collapsed;
        PageControls.Visibility = media is PdfMedia ? Visibility.Visible : Visibility.Collapsed;

        if (media is VideoMedia video)
        {
            PlayButton.Content = video.Playing ? "\uE769" : "\uE768";
            PlayButton.ToolTip = video.Playing ? "Pause (Space)" : video.Ended ? "Play again from the start (Space)" : "Play (Space)";
            // While the thumb is held, only the time text updates, so the drag isn't overwritten.
            if (!seeking)
            {
                // Math.Max keeps the slider a range of at least 1 when the duration is still 0.
                SeekSlider.Maximum = Math.Max(1, video.Duration);
                SeekSlider.Value = video.Position;
            }
            // A video that can't be read says so instead of showing an endless "0:00 / 0:00" that never moves.
            TimeText.Text = video.Failure != null ? "Can't play this video"
                : video.Ended ? $"Ended · {VideoMedia.Clock(video.Duration)}"
                : $"{VideoMedia.Clock(video.Position)} / {VideoMedia.Clock(video.Duration)}";
            // Loop on gives the button an accent foreground and a faint white background.
            LoopButton.Foreground = video.Loop ? SystemColors.AccentColorLight2Brush : Brushes.White;
            LoopButton.Background = video.Loop ? LoopOn : Brushes.Transparent;
            LoopButton.ToolTip = video.Loop ? "Loop: on" : "Loop";
        }
        else if (media is PdfMedia pdf)
        {
            // Files that Presentations recognises count slides, and other PDFs count pages, for
            // example "Slide 3 of 12".
            PageText.Text = $"{(Presentations.IsPresentation(pdf.FilePath) ? "Slide" : "Page")} {pdf.Page} of {pdf.Pages}";
        }

        // The 250 ms clock is started or stopped only when the playing state changes.
        bool playing = (media as VideoMedia)?.Playing == true;
        if (playing && !mediaClock.IsEnabled)
        {
            mediaClock.Start();
        }
        else if (!playing && mediaClock.IsEnabled)
        {
            mediaClock.Stop();
        }
    }

    /// <summary>
    /// Transport buttons start engine tasks without awaiting them. Back and forward move 10 and
    /// restart seeks to 0.
    /// </summary>
    private void Play_Click(object sender, RoutedEventArgs e) => engine.TogglePlayAsync();
    private void Back_Click(object sender, RoutedEventArgs e) => engine.SkipAsync(-10);
    private void Forward_Click(object sender, RoutedEventArgs e) => engine.SkipAsync(10);
    private void Restart_Click(object sender, RoutedEventArgs e) => engine.SeekAsync(0);
    /// <summary>
    /// Does nothing unless the on-air item is a video, and otherwise flips its loop flag through
    /// the engine.
    /// </summary>
    private void Loop_Click(object sender, RoutedEventArgs e)
    {
        if (engine.OnAirMedia is VideoMedia video)
        {
            engine.SetLoop(!video.Loop);
        }
    }
    /// <summary>
    /// Page turns act on the on-air presentation, one page back or forward.
    /// </summary>
    private void PagePrevious_Click(object sender, RoutedEventArgs e) => engine.TurnPageAsync(-1);
    private void PageNext_Click(object sender, RoutedEventArgs e) => engine.TurnPageAsync(1);

    /// <summary>The seek slider: only moving it by hand may move the video, so playback doesn't fight your click.</summary>
    private void Seek_Down(object sender, MouseButtonEventArgs e) => seeking = true;
    /// <summary>
    /// Seeks once, on release, to the slider's value, which is in the same units as video.Position.
    /// </summary>
    private void Seek_Up(object sender, MouseButtonEventArgs e)
    {
        seeking = false;
        engine.SeekAsync(SeekSlider.Value);
    }

    /// <summary>
    /// While you're in another window, a little preview of what viewers are watching floats over everything, so you can
    /// still see the stream from anywhere on the desktop. It steps aside the moment you bring the Studio back — one
    /// picture, never two.
    /// </summary>
    private void UpdateFloating()
    {
        // && binds tighter than ||, so away means minimized, or not active while the foreground
        // window is neither this one nor one it owns.
        bool away = WindowState == WindowState.Minimized || !IsActive && !OwnsForeground();
        // Outside a broadcast, while present, or while hidden, any visible floating preview is
        // hidden.
        if (!engine.IsBroadcasting || !away || !IsVisible)
        {
            if (floating?.IsVisible == true)
            {
                floating.Hide();
                Log.Info("Floating preview hidden");
            }
            return;
        }

        // Created lazily, once. Clicking it brings the Studio forward.
        if (floating == null)
        {
            floating = new FloatingPreview();
            floating.Clicked += BringForward;
        }
        (string text, Brush tint) = engine.Status switch
        {
            StudioStatus.Live => ($"{(engine.Event.IsTest ? "TEST" : "LIVE")} {Elapsed()}", LiveRed),
            StudioStatus.Reconnecting => ("Reconnecting…", Orange),
            _ => ("Connecting…", Orange)
        };
        // Updated on every call, even when already visible, so the picture, status text, recording
        // and mute markers stay current. The mirror flag is read back from PreviewImage's
        // transform.
        floating.Update(preview, PreviewImage.RenderTransform is ScaleTransform { ScaleX: < 0 }, text, tint,
                        engine.RecordingName != null, engine.Muted);

        // ShowAway and its log line run only when it goes from hidden to shown.
        if (floating.IsVisible)
        {
            return;
        }
        floating.ShowAway();
        Log.Info($"Floating preview shown ({(WindowState == WindowState.Minimized ? "Studio minimized" : "another window in front")})");
    }

    /// <summary>
    /// Scrolls the tile strip to its right end when end is true, and to its left end otherwise.
    /// </summary>
    internal void ScrollStrip(bool end)
    {
        if (end)
        {
            StripScroller.ScrollToRightEnd();
        }
        else
        {
            StripScroller.ScrollToLeftEnd();
        }
    }

    /// <summary>
    /// Either minimizes the Studio or brings it forward, depending on the flag.
    /// </summary>
    internal void Away(bool minimize)
    {
        if (minimize)
        {
            WindowState = WindowState.Minimized;
        }
        else
        {
            BringForward();
        }
    }

    /// <summary>
    /// A denied camera or microphone wins over every other message and comes with the Open Settings
    /// button. The no-camera line shows only once starting is over, so an empty camera list during
    /// start-up isn't reported.
    /// </summary>
    private void RefreshCenterMessage()
    {
        string? title = null;
        string? body = null;
        string? action = null;
        if (engine.CameraDenied || engine.MicDenied)
        {
            title = engine.CameraDenied && engine.MicDenied ? "WeldeRix needs your camera and microphone"
                : engine.CameraDenied ? "WeldeRix needs your camera" : "WeldeRix needs your microphone";
            body = "Turn on access in Settings › Privacy & security › Camera and Microphone (\"Let desktop apps access…\"), then come back here.";
            action = "Open Settings";
        }
        else if (engine.Status != StudioStatus.Starting && engine.Cameras.Count == 0)
        {
            body = "No camera found. Connect a camera — or go live with sound only.";
        }

        // The card is shown when there is a title or a body. The title and button hide on their
        // own when they have nothing to show.
        CenterMessage.Visibility = title != null || body != null ? Visibility.Visible : Visibility.Collapsed;
        CenterTitle.Text = title;
        CenterTitle.Visibility = title != null ? Visibility.Visible : Visibility.Collapsed;
        CenterBody.Text = body;
        CenterButton.Content = action;
        CenterButton.Visibility = action != null ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// With no notice the card is hidden and its old text is left as it was.
    /// </summary>
    private void RefreshNotice()
    {
        StudioNotice? notice = engine.Notice;
        NoticeCard.Visibility = notice != null ? Visibility.Visible : Visibility.Collapsed;
        if (notice == null)
        {
            return;
        }

        NoticeText.Text = notice.Text;
        // Warnings get a gold icon, and other notices a light blue one. The action button shows
        // only when the notice has an action title.
        NoticeIcon.Text = notice.Warning ? "\uE7BA" : "\uE946";
        NoticeIcon.Foreground = notice.Warning ? Brushes.Gold : Brushes.LightSkyBlue;
        NoticeAction.Content = notice.ActionTitle;
        NoticeAction.Visibility = notice.ActionTitle != null ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Hours are not wrapped at a day: 1 h 30 min 5 s reads "1:30:05" and 26 hours reads
    /// "26:00:00". With no start time it reads "0:00:00".
    /// </summary>
    private string Elapsed()
    {
        var start = engine.LiveSince;
        if (start == null)
        {
            return "0:00:00";
        }

        TimeSpan elapsed = DateTime.UtcNow - start.Value;
        return $"{(int)elapsed.TotalHours}:{elapsed.Minutes:00}:{elapsed.Seconds:00}";
    }

    /// <summary>
    /// Shorten("abcdef", 3) gives "abc…", and text at or under the limit comes back unchanged.
    /// </summary>
    private static string Shorten(string text, int length) => text.Length > length ? text[..length] + "…" : text;

    /// <summary>
    /// While a frame is still being converted or written, new frames are dropped rather than
    /// queued. If each takes longer than the frame interval, the preview shows only some frames but
    /// never falls behind.
    /// </summary>
    private void OnPreview(byte[] nv12, int width, int height)
    {
        if (Interlocked.Exchange(ref previewPending, 1) == 1)
        {
            return;
        }

        // Convert off the UI thread.
        ThreadPool.QueueUserWorkItem(_ => ShowPreview(nv12, width, height));
    }

    private void ShowPreview(byte[] nv12, int width, int height)
    {
        // A quarter of the pixels on a full-HD picture: plenty for a preview, and faster to convert on the CPU.
        int step = height >= 1080 ? 2 : 1;
        // Widths and heights are divided by step and round down. 1920×1080 gives step 2 and a
        // 960×540 bitmap of 2,073,600 BGRA bytes, while 1280×720 keeps step 1.
        int outWidth = width / step;
        int outHeight = height / step;
        byte[] bgra = new byte[outWidth * outHeight * 4];
        Nv12ToBgra(nv12, width, height, step, bgra, outWidth, outHeight);

        Dispatcher.BeginInvoke(new Action(() =>
        {
            // A size change, such as the output resolution moving between 720p and 1080p, replaces
            // the bitmap. RefreshTiles then finds the on-air tile's source differs and points it
            // at the new one.
            if (preview == null || preview.PixelWidth != outWidth || preview.PixelHeight != outHeight)
            {
                preview = new WriteableBitmap(outWidth, outHeight, 96, 96, PixelFormats.Bgra32, null);
                PreviewImage.Source = preview;
            }

            // The stride is four bytes per pixel times the converted width.
            preview.WritePixels(new Int32Rect(0, 0, outWidth, outHeight), bgra, outWidth * 4, 0);
            // The flag is cleared only after the write, so the next frame is accepted once this
            // one is on screen.
            Interlocked.Exchange(ref previewPending, 0);
        }), DispatcherPriority.Render);
    }

    /// <summary>
    /// Expects tightly packed NV12: a full Y plane of width×height bytes followed by interleaved
    /// U,V pairs at half the height, each row width bytes long. step samples every step-th pixel
    /// and row.
    /// </summary>
    private static void Nv12ToBgra(byte[] nv12, int width, int height, int step, byte[] bgra, int outWidth, int outHeight)
    {
        int plane = width * height;
        for (int ys = 0; ys < outHeight; ys++)
        {
            int y = ys * step;
            int yRow = y * width;
            // Chroma rows cover two picture rows each, so row y = 5 reads chroma row 2.
            int uvRow = plane + (y / 2) * width;
            int output = ys * outWidth * 4;
            for (int xs = 0; xs < outWidth; xs++)
            {
                int x = xs * step;
                // Luma minus 16, scaled by 256 in fixed point. The >> 8 below divides back by 256,
                // and the +128 rounds.
                int c = 298 * (nv12[yRow + x] - 16);
                // x & ~1 picks the even byte of the U,V pair shared by two neighbouring pixels, so
                // x = 4 and x = 5 both read U at 4 and V at 5.
                int d = nv12[uvRow + (x & ~1)] - 128;
                int e = nv12[uvRow + (x & ~1) + 1] - 128;
                // Written blue, green, red, alpha to match Bgra32, and each channel is clamped
                // into 0–255.
                bgra[output++] = Clamp((c + 541 * d + 128) >> 8);
                bgra[output++] = Clamp((c - 55 * d - 136 * e + 128) >> 8);
                bgra[output++] = Clamp((c + 459 * e + 128) >> 8);
                // Alpha is always 255, so the preview is opaque.
                bgra[output++] = 255;
            }
        }
    }

    /// <summary>
    /// Results below 0 or above 255, which come from out-of-range YUV, are pinned to the ends.
    /// </summary>
    private static byte Clamp(int value) => (byte)Math.Clamp(value, 0, 255);

    // MARK: actions

    private async void Primary_Click(object sender, RoutedEventArgs e)
    {
        // Ready goes live. While broadcasting, the stop only happens after confirmation. In any
        // other state the click does nothing.
        if (engine.Status == StudioStatus.Ready)
        {
            engine.GoLive();
        }
        else if (engine.IsBroadcasting && ConfirmStop())
        {
            await engine.StopLiveAsync();
        }
    }

    /// <summary>
    /// Test events get milder wording. Returns true only when the user picks Stop.
    /// </summary>
    private bool ConfirmStop() => ConfirmDialog.Ask(this,
        engine.Event.IsTest ? "Stop the test stream?" : "Stop the live stream?",
        engine.Event.IsTest ? "You can test again any time." : "Viewers will see that the event is paused. You can go live again for the rest of the event.",
        "Stop", "Keep Streaming");

    /// <summary>
    /// The menu is rebuilt on each click, so the checkmarks show the current selection. The
    /// disabled items are headings, not choices.
    /// </summary>
    private void MicButton_Click(object sender, RoutedEventArgs e)
    {
        ContextMenu menu = new() { PlacementTarget = MicButton, Placement = System.Windows.Controls.Primitives.PlacementMode.Top };
        if (engine.VideoSoundOnAir)
        {
            menu.Items.Add(new MenuItem { Header = "Viewers hear the video's sound while it's on air", IsEnabled = false });
            menu.Items.Add(new Separator());
        }
        menu.Items.Add(new MenuItem { Header = "Select a Microphone", IsEnabled = false });

        MicDevice? system = engine.SystemMicrophone;
        // Checked when no microphone is chosen, and its label names the current system device when
        // there is one.
        MenuItem sameAsSystem = new()
        {
            Header = $"Same as System{(system != null ? " (" + system.Name + ")" : "")}",
            IsCheckable = true,
            IsChecked = engine.SelectedMicId == null
        };
        // Selecting null hands the choice back to the system microphone.
        sameAsSystem.Click += async (_, _) => await engine.SelectMicrophoneAsync(null);
        menu.Items.Add(sameAsSystem);

        foreach (var mic in engine.Microphones)
        {
            MenuItem item = new() { Header = mic.Name, IsCheckable = true, IsChecked = engine.SelectedMicId == mic.Id };
            item.Click += async (_, _) => await engine.SelectMicrophoneAsync(mic.Id);
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    /// <summary>
    /// The checkmark goes to the camera being switched to, or else to the on-air one. Shortcut
    /// labels appear for the first nine and match Ctrl+1…9 in OnKey.
    /// </summary>
    private void CameraButton_Click(object sender, RoutedEventArgs e)
    {
        ContextMenu menu = new() { PlacementTarget = CameraButton, Placement = System.Windows.Controls.Primitives.PlacementMode.Top };
        menu.Items.Add(new MenuItem { Header = "Select a Camera", IsEnabled = false });
        int index = 0;
        foreach (var camera in engine.Cameras)
        {
            index++;
            MenuItem item = new()
            {
                Header = camera.Name,
                IsCheckable = true,
                IsChecked = camera.Id == (engine.SwitchingToCameraId ?? engine.OnAirCameraId),
                InputGestureText = index <= 9 ? $"Ctrl+{index}" : ""
            };
            item.Click += async (_, _) => await engine.SelectCameraAsync(camera.Id);
            menu.Items.Add(item);
        }
        menu.Items.Add(new Separator());
        // Switching to the next camera needs more than one camera.
        MenuItem next = new() { Header = "Switch to Next Camera", InputGestureText = "Ctrl+Shift+N", IsEnabled = engine.Cameras.Count > 1 };
        next.Click += (_, _) => engine.SelectNextCamera();
        menu.Items.Add(next);
        menu.IsOpen = true;
    }

    /// <summary>
    /// Flips mute through the engine. Ctrl+Shift+A does the same in OnKey.
    /// </summary>
    private void Mute_Click(object sender, RoutedEventArgs e) => engine.Muted = !engine.Muted;

    /// <summary>
    /// Flips and saves the preference, then applies it.
    /// </summary>
    private void AllCameras_Click(object sender, RoutedEventArgs e)
    {
        StudioPreferences preferences = StudioPreferences.Current;
        preferences.ShowAllCameras = !preferences.ShowAllCameras;
        preferences.Save();
        ShowAllCameras(preferences.ShowAllCameras);
    }

    /// <summary>
    /// Sets the preference to a given value, saves it, and applies it.
    /// </summary>
    internal void SetAllCameras(bool on)
    {
        StudioPreferences.Current.ShowAllCameras = on;
        StudioPreferences.Current.Save();
        ShowAllCameras(on);
    }

    /// <summary>
    /// Shows or hides the strip, tells the engine, runs the thumbnail clock only while the strip
    /// shows, and redraws the tiles with pictures at once.
    /// </summary>
    private void ShowAllCameras(bool on)
    {
        CameraStrip.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        AllCamerasButton.IsChecked = on;
        AllCamerasButton.ToolTip = on ? "Hide the cameras" : "Show every camera, picture and video — click one to switch to it";
        engine.ShowAllCameras(on);
        if (on)
        {
            tileClock.Start();
        }
        else
        {
            tileClock.Stop();
        }
        RefreshTiles(pictures: true);
    }

    /// <summary>
    /// The strip under the preview: every camera, and every picture, video and PDF you've added. Clicking one switches to it.
    /// </summary>
    private void RefreshTiles(bool pictures = false)
    {
        // A hidden strip does no work. Clearing scrolledTo makes the next showing scroll to the
        // on-air tile again.
        if (CameraStrip.Visibility != Visibility.Visible)
        {
            scrolledTo = null;
            return;
        }

        IReadOnlyList<CameraDevice> cameras = engine.Cameras;
        IReadOnlyList<MediaItem> media = engine.Media;

        // Tiles of cameras that are gone are removed. ToList takes a copy first so the dictionary
        // isn't changed while being enumerated.
        foreach (string id in tiles.Keys.Where(id => cameras.All(c => c.Id != id)).ToList())
        {
            CameraTiles.Children.Remove(tiles[id].Frame);
            tiles.Remove(id);
        }
        for (int i = 0; i < cameras.Count; i++)
        {
            CameraDevice camera = cameras[i];
            if (!tiles.TryGetValue(camera.Id, out Tile? tile))
            {
                tiles[camera.Id] = tile = NewTile(camera, media);
            }
            // Tiles follow the engine's camera order. Only a tile that is out of place is moved.
            if (CameraTiles.Children.IndexOf(tile.Frame) != i)
            {
                CameraTiles.Children.Remove(tile.Frame);
                CameraTiles.Children.Insert(i, tile.Frame);
            }

            bool onAir = camera.Id == engine.OnAirCameraId;
            bool cutting = camera.Id == engine.SwitchingToCameraId;
            // The number prefix matches the Ctrl+1…9 shortcuts, so the tenth camera and later have
            // none.
            tile.Label.Text = (i < 9 ? $"{i + 1}   " : "") + camera.Name;
            // Media details come from the media item with the same id as the camera. While
            // switching, the tile reads "Switching…".
            tile.Detail.Text = cutting ? "Switching…" : media.FirstOrDefault(item => item.Id == camera.Id)?.Detail ?? "";

            // Only video tiles have a play icon and badges.
            if (tile.PlayIcon != null)
            {
                VideoMedia? video = media.FirstOrDefault(item => item.Id == camera.Id) as VideoMedia;
                if (video != null)
                {
                    tile.PlayIcon.Text = video.Playing ? "\uE769" : "\uE768";
                    tile.SoundBadge!.Visibility = video.HasSound ? Visibility.Visible : Visibility.Collapsed;
                    tile.LoopBadge!.Visibility = video.Loop ? Visibility.Visible : Visibility.Collapsed;
                }
            }

            // Red frames the on-air tile, orange the one being switched to, and grey the rest.
            tile.Frame.BorderBrush = onAir ? LiveRed : cutting ? Orange : Unlit;
            if (onAir)
            {
                // The on-air tile shows the shared preview bitmap itself, so it moves with the big
                // preview without any conversion of its own.
                if (!ReferenceEquals(tile.Picture.Source, preview))
                {
                    tile.Picture.Source = preview;
                }
                // Scrolls only when the on-air camera differs from the last one scrolled to.
                if (scrolledTo != camera.Id)
                {
                    scrolledTo = camera.Id;
                    tile.Frame.BringIntoView();
                }
            }
            else
            {
                // Other tiles use the engine's thumbnail. wasPreview means the tile was just on
                // air and still shows the shared preview.
                VideoFrame? frame = engine.Thumbnail(camera.Id);
                bool wasPreview = ReferenceEquals(tile.Picture.Source, preview) && preview != null;
                // With no frame, or the same frame already converted, only a tile leaving the air
                // is put back on its own bitmap. A tile that never had a bitmap gets a null
                // source.
                if (frame == null)
                {
                    if (wasPreview)
                    {
                        tile.Picture.Source = tile.Bitmap;
                    }
                }
                else if (frame == tile.Shown && tile.Bitmap != null)
                {
                    if (wasPreview)
                    {
                        tile.Picture.Source = tile.Bitmap;
                    }
                }
                else if (pictures || wasPreview)
                {
                    // A tile is a small thumbnail, around 320 pixels wide; the preview above keeps the full picture.
                    tile.Shown = frame;
                    // Keeps thumbnails near 320 pixels wide: a 1920-wide frame gives step 6 and
                    // 320×180, a 1280-wide frame step 4 and also 320×180. Frames under 640 wide
                    // keep step 1 because of Math.Max.
                    int step = Math.Max(1, frame.Width / 320);
                    int w = frame.Width / step, h = frame.Height / step;
                    byte[] bgra = new byte[w * h * 4];
                    Nv12ToBgra(frame.Nv12, frame.Width, frame.Height, step, bgra, w, h);
                    // The bitmap is reused while its size holds, and replaced otherwise.
                    if (tile.Bitmap == null || tile.Bitmap.PixelWidth != w || tile.Bitmap.PixelHeight != h)
                    {
                        tile.Bitmap = new WriteableBitmap(w, h, 96, 96, PixelFormats.Bgra32, null);
                    }
                    tile.Bitmap.WritePixels(new Int32Rect(0, 0, w, h), bgra, w * 4, 0);
                    tile.Picture.Source = tile.Bitmap;
                }
            }
        }

        // Things you're adding: a spinner until each one is actually ready, so a slow PDF looks like progress, not a freeze.
        IReadOnlyList<string> preparing = engine.Preparing;
        // Spinner tiles whose paths are no longer being prepared are dropped from the dictionary.
        // Their borders are removed from the strip by the trim below.
        foreach (string path in preparingTiles.Keys.Where(path => !preparing.Contains(path)).ToList())
        {
            preparingTiles.Remove(path);
        }
        List<UIElement> extras = new();
        foreach (string path in preparing)
        {
            // Reuses the spinner for a path, or creates it on first sight.
            extras.Add(preparingTiles.TryGetValue(path, out Border? tile) ? tile : preparingTiles[path] = NewPreparingTile(path));
        }

        // After the things being added come Share your screen (while nothing is shared) and Add.
        if (engine.ScreenShareName == null)
        {
            // The Share tile is left out while a screen is being shared.
            extras.Add(shareTile ??= NewShareTile());
        }
        extras.Add(addTile ??= NewAddTile());
        // Extras are placed right after the cameras. For example, when sharing starts with N
        // cameras and [Share, Add] in place, Add is moved to index N and Share ends up last, where
        // the trim below removes it.
        for (int i = 0; i < extras.Count; i++)
        {
            int index = cameras.Count + i;
            if (index >= CameraTiles.Children.Count || !ReferenceEquals(CameraTiles.Children[index], extras[i]))
            {
                CameraTiles.Children.Remove(extras[i]);
                CameraTiles.Children.Insert(Math.Min(index, CameraTiles.Children.Count), extras[i]);
            }
        }
        // Anything past the cameras and extras, such as a finished spinner or the Share tile, is
        // removed from the end.
        while (CameraTiles.Children.Count > cameras.Count + extras.Count)
        {
            CameraTiles.Children.RemoveAt(CameraTiles.Children.Count - 1);
        }
    }

    /// <summary>
    /// Every tile gets a picture, a label and a detail line, and clicking it selects the camera.
    /// Media tiles also get a remove menu and controls for their kind.
    /// </summary>
    private Tile NewTile(CameraDevice camera, IReadOnlyList<MediaItem> media)
    {
        // The picture area is 176×99, and Uniform stretch keeps the aspect ratio inside it.
        Image picture = new() { Width = 176, Height = 99, Stretch = Stretch.Uniform };
        Grid frame = new() { Background = Brushes.Black, Children = { picture } };
        TextBlock label = new() { Margin = new Thickness(6, 3, 6, 0), FontSize = 11, MaxWidth = 168, TextTrimming = TextTrimming.CharacterEllipsis };
        TextBlock detail = new() { Margin = new Thickness(6, 0, 6, 0), FontSize = 10, Opacity = 0.7, MaxWidth = 168, TextTrimming = TextTrimming.CharacterEllipsis };
        DockPanel bottom = new() { Children = { detail } };
        Border tile = new()
        {
            Margin = new Thickness(0, 0, 8, 0),
            Height = TileHeight,
            BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(6),
            Cursor = Cursors.Hand,
            Background = Brushes.Transparent,
            ToolTip = camera.Kind == CameraKind.Media ? $"Switch to {camera.Name} (right-click to remove)" : $"Switch to {camera.Name}",
            Child = new StackPanel
            {
                Children = { new Border { CornerRadius = new CornerRadius(4, 4, 0, 0), ClipToBounds = true, Child = frame }, label, bottom }
            }
        };
        // Left-click switches to this camera through the engine.
        tile.MouseLeftButtonUp += async (_, _) => await engine.SelectCameraAsync(camera.Id);

        // Only media tiles can be removed, through the right-click menu.
        if (camera.Kind == CameraKind.Media)
        {
            // A picture, video or presentation joins the cameras: click it to switch to it, like any camera.
            MenuItem remove = new() { Header = "Remove from the Studio" };
            remove.Click += async (_, _) => await engine.RemoveMediaAsync(camera.Id);
            tile.ContextMenu = new ContextMenu { Items = { remove } };

            // The media kind decides the overlay buttons. A media tile with no matching item gets
            // none.
            switch (media.FirstOrDefault(item => item.Id == camera.Id))
            {
                case PdfMedia:
                    // The page buttons act on this item by its id, so a presentation that isn't on
                    // air can still be turned.
                    frame.Children.Add(TileButton("\uE76B", HorizontalAlignment.Left, "Previous page", () => engine.TurnPageAsync(-1, camera.Id)));
                    frame.Children.Add(TileButton("\uE76C", HorizontalAlignment.Right, "Next page", () => engine.TurnPageAsync(1, camera.Id)));
                    break;
                case VideoMedia:
                    // Skip and play also act by id. The play button's text block becomes PlayIcon,
                    // which RefreshTiles updates.
                    frame.Children.Add(TileButton("\uEB9E", HorizontalAlignment.Left, "Back 10 seconds", () => engine.SkipAsync(-10, camera.Id)));
                    Button play = TileButton("\uE768", HorizontalAlignment.Center, "Play (switches to it) or pause", () => engine.TogglePlayAsync(camera.Id));
                    frame.Children.Add(play);
                    frame.Children.Add(TileButton("\uEB9D", HorizontalAlignment.Right, "Ahead 10 seconds", () => engine.SkipAsync(10, camera.Id)));
                    TextBlock sound = Badge("\uE767", "Plays its sound instead of the microphone");
                    TextBlock loop = Badge("\uE8EE", "Loops: goes on from the start at the end");
                    // Both badges are docked right. The detail line stays the last child and fills
                    // the rest of the DockPanel.
                    bottom.Children.Insert(0, sound);
                    bottom.Children.Insert(1, loop);
                    return new Tile { Frame = tile, Picture = picture, Label = label, Detail = detail, PlayIcon = (TextBlock)play.Content, SoundBadge = sound, LoopBadge = loop };
            }
        }
        // Cameras, screen shares and other media kinds get the plain tile.
        return new Tile { Frame = tile, Picture = picture, Label = label, Detail = detail };
    }

    /// <summary>
    /// Badges start collapsed, and RefreshTiles shows them from the video's sound and loop flags.
    /// </summary>
    private TextBlock Badge(string glyph, string tip)
    {
        TextBlock badge = new()
        {
            FontFamily = (FontFamily)Resources["Icons"],
            Text = glyph,
            FontSize = 10,
            Opacity = 0.7,
            Margin = new Thickness(0, 1, 6, 0),
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = tip,
            Visibility = Visibility.Collapsed
        };
        DockPanel.SetDock(badge, Dock.Right);
        return badge;
    }

    /// <summary>
    /// Small overlay button placed along the bottom of the picture. Zero minimum sizes let it
    /// shrink to its glyph, and a click awaits the given action.
    /// </summary>
    private Button TileButton(string glyph, HorizontalAlignment side, string tip, Func<Task> action)
    {
        Button button = new()
        {
            Content = new TextBlock { FontFamily = (FontFamily)Resources["Icons"], Text = glyph, FontSize = 11 },
            HorizontalAlignment = side,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(4),
            Padding = new Thickness(7, 3, 7, 3),
            MinWidth = 0,
            MinHeight = 0,
            Opacity = 0.9,
            ToolTip = tip
        };
        button.Click += async (_, _) => await action();
        return button;
    }

    /// <summary>
    /// Has no right margin, unlike the other tiles. Clicking it opens the file dialog.
    /// </summary>
    private Border NewAddTile()
    {
        Border tile = new()
        {
            Width = 180,
            Height = TileHeight,
            BorderThickness = new Thickness(1.5),
            BorderBrush = Unlit,
            CornerRadius = new CornerRadius(6),
            Cursor = Cursors.Hand,
            Background = Brushes.Transparent,
            ToolTip = "Add a photo, a video (it plays with its sound), a PDF or a PowerPoint — then switch to it like a camera",
            Child = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Children =
                {
                    new TextBlock { FontFamily = (FontFamily)Resources["Icons"], Text = "\uE710", FontSize = 20, HorizontalAlignment = HorizontalAlignment.Center },
                    new TextBlock { Text = "Add a picture, video,\nPDF or PowerPoint", FontSize = 11, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 6, 0, 0) }
                }
            }
        };
        tile.MouseLeftButtonUp += async (_, _) => await AddMediaAsync();
        return tile;
    }

    /// <summary>
    /// Clicking opens the same share menu as the toolbar, but anchored to the tile.
    /// </summary>
    private Border NewShareTile()
    {
        Border tile = new()
        {
            Width = 180,
            Height = TileHeight,
            Margin = new Thickness(0, 0, 8, 0),
            BorderThickness = new Thickness(1.5),
            BorderBrush = Unlit,
            CornerRadius = new CornerRadius(6),
            Cursor = Cursors.Hand,
            Background = Brushes.Transparent,
            ToolTip = "Show your whole screen or one window — slides, a website, a video",
            Child = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Children =
                {
                    new TextBlock { FontFamily = (FontFamily)Resources["Icons"], Text = "\uE7F4", FontSize = 20, HorizontalAlignment = HorizontalAlignment.Center },
                    new TextBlock { Text = "Share your screen", FontSize = 11, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 6, 0, 0) }
                }
            }
        };
        tile.MouseLeftButtonUp += (_, _) => ShowShareMenu(tile);
        return tile;
    }

    /// <summary>
    /// Not clickable. A presentation says the converter is opening it, and other files say
    /// "Adding…" with no tooltip.
    /// </summary>
    private Border NewPreparingTile(string path)
    {
        string preparer = Presentations.IsPresentation(path) ? Presentations.Converter : "";
        return new Border
        {
            Width = 180,
            Height = TileHeight,
            Margin = new Thickness(0, 0, 8, 0),
            BorderThickness = new Thickness(1.5),
            BorderBrush = Unlit,
            CornerRadius = new CornerRadius(6),
            Background = Brushes.Transparent,
            ToolTip = preparer.Length > 0 ? $"{preparer} is making slides of {Path.GetFileName(path)} — the first time can take a minute" : null,
            Child = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 12, 0),
                Children =
                {
                    new ProgressBar { IsIndeterminate = true, Height = 4, Margin = new Thickness(0, 0, 0, 10) },
                    new TextBlock { Text = Path.GetFileName(path), FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis },
                    new TextBlock { Text = preparer.Length > 0 ? $"Opening in {preparer}…" : "Adding…", FontSize = 10, Opacity = 0.7 }
                }
            }
        };
    }

    /// <summary>
    /// Several files can be picked at once. The filter adds the presentation extensions to the
    /// fixed list, and cancelling adds nothing.
    /// </summary>
    private async Task AddMediaAsync()
    {
        OpenFileDialog dialog = new()
        {
            Title = "Add pictures, videos, PDFs or presentations",
            Multiselect = true,
            Filter = "Pictures, videos, PDFs and presentations|*.jpg;*.jpeg;*.png;*.gif;*.bmp;*.tif;*.tiff;*.heic;*.webp;*.mp4;*.mov;*.m4v;*.wmv;*.avi;*.mkv;*.webm;*.pdf;"
                + string.Join(";", Presentations.Extensions.Select(extension => "*" + extension)) + "|All files|*.*"
        };
        if (dialog.ShowDialog(this) == true)
        {
            await engine.AddMediaAsync(dialog.FileNames, true);
        }
    }

    /// <summary>
    /// While sharing, the button stops the share. Otherwise it offers what to share.
    /// </summary>
    private void ShareButton_Click(object sender, RoutedEventArgs e)
    {
        if (engine.ScreenShareName != null)
        {
            engine.StopScreenShare();
            return;
        }
        ShowShareMenu(ShareButton);
    }

    /// <summary>What Share Screen offers: every monitor (marked if it's the one the Studio is on) and a picker for windows.</summary>
    private void ShowShareMenu(FrameworkElement target)
    {
        // Each monitor is listed with its size when there are several, and the first is bold. A
        // single monitor is just "Entire Screen".
        ContextMenu menu = new() { PlacementTarget = target, Placement = System.Windows.Controls.Primitives.PlacementMode.Top };
        List<Direct3D.Display> displays = Direct3D.Displays();
        // Comparing each display handle with the one holding this window marks the monitor the
        // Studio is on.
        nint own = Direct3D.DisplayOf(new WindowInteropHelper(this).Handle);
        for (int i = 0; i < displays.Count; i++)
        {
            Direct3D.Display display = displays[i];
            string header = displays.Count == 1 ? "Entire Screen" : $"Screen {i + 1}  ·  {display.Width}×{display.Height}{(display.Handle == own ? "  (this one)" : "")}";
            MenuItem item = new() { Header = header, FontWeight = i == 0 ? FontWeights.SemiBold : FontWeights.Normal };
            // Each item captures its own display, since the variable is declared inside the loop.
            item.Click += async (_, _) => await ShareDisplayAsync(display.Handle);
            menu.Items.Add(item);
        }
        menu.Items.Add(new Separator());
        MenuItem picker = new() { Header = "A Window…" };
        picker.Click += async (_, _) => await PickScreenAsync();
        menu.Items.Add(picker);
        menu.IsOpen = true;
    }

    /// <summary>Captures a whole monitor, keeping the Studio itself out of the picture.</summary>
    internal async Task ShareDisplayAsync(nint display)
    {
        // Without support a six-second warning notice is shown and nothing else happens.
        if (!ScreenShare.IsSupported)
        {
            engine.Show(new StudioNotice("Screen sharing needs Windows 10 version 2004 or later.", true, Seconds: 6));
            return;
        }
        // The Studio is hidden from capture before the share starts, so it is never in the first
        // frames.
        HideFromCapture(true);
        try
        {
            await engine.ShareScreenAsync(await ScreenShare.DisplayAsync(display));
        }
        catch (Exception exception)
        {
            Log.Warn($"Screen share failed: {exception.Message}");
            engine.Show(new StudioNotice($"Screen sharing couldn't start: {exception.Message}", true, Seconds: 6));
        }
        // Refresh brings exclusion back in line, so after a failed share the windows can be
        // captured again.
        Refresh();
    }

    internal async Task PickScreenAsync()
    {
        if (!ScreenShare.IsSupported)
        {
            engine.Show(new StudioNotice("Screen sharing needs Windows 10 version 2004 or later.", true, Seconds: 6));
            return;
        }
        // picking keeps any Refresh during the picker from lifting the exclusion.
        picking = true;
        HideFromCapture(true); // keep our own windows out of the picture
        try
        {
            // A null result means the picker was cancelled, and nothing is shared.
            if (await ScreenShare.PickAsync(new WindowInteropHelper(this).Handle) is { } share)
            {
                await engine.ShareScreenAsync(share);
            }
        }
        catch (Exception exception)
        {
            Log.Warn($"Screen share failed: {exception.Message}");
            engine.Show(new StudioNotice($"Screen sharing couldn't start: {exception.Message}", true, Seconds: 6));
        }
        finally
        {
            picking = false;
            Refresh(); // HideFromCapture() runs here, once the picker is gone
        }
    }

    /// <summary>
    /// Applies exclusion to this window and, when it is a different window, to the application's
    /// main window.
    /// </summary>
    private void HideFromCapture(bool hide)
    {
        if (hide == hiddenFromCapture)
        {
            return;
        }
        hiddenFromCapture = hide;
        Direct3D.ExcludeFromCapture(new WindowInteropHelper(this).Handle, hide);
        if (Application.Current.MainWindow is { } main && !ReferenceEquals(main, this))
        {
            Direct3D.ExcludeFromCapture(new WindowInteropHelper(main).Handle, hide);
        }
    }

    /// <summary>
    /// An empty or non-absolute URL opens no menu. The disabled first item shows host and path,
    /// without scheme or query.
    /// </summary>
    private void EventLink_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(engine.Event.WatchUrl) || !Uri.TryCreate(engine.Event.WatchUrl, UriKind.Absolute, out Uri? link))
        {
            return;
        }

        // Copy, open, or share — the copy feedback appears on the button itself.
        ContextMenu menu = new() { PlacementTarget = EventLinkButton, Placement = System.Windows.Controls.Primitives.PlacementMode.Top };
        menu.Items.Add(new MenuItem { Header = link.Host + link.AbsolutePath, IsEnabled = false });
        // Adds one menu item with an icon that runs the given action.
        void Item(string header, string icon, Action action)
        {
            MenuItem item = new() { Header = header, Icon = new TextBlock { FontFamily = (FontFamily)Resources["Icons"], Text = icon } };
            item.Click += (_, _) => action();
            menu.Items.Add(item);
        }
        Item("Copy Link", "\uE8C8", () =>
        {
            // Clipboard errors are logged only. The label then reads "Copied" for two seconds, and
            // Refresh shows that at once.
            try { Clipboard.SetText(link.ToString()); copiedUntil = DateTime.UtcNow.AddSeconds(2); }
            catch (Exception exception) { Log.Warn($"Couldn't copy the link: {exception.Message}"); }
            Refresh();
        });
        Item("Open in Browser", "\uE774", () => ExternalLauncher.Open(link));
        Item("Share…", "\uE72D", () => ShareLink(link));
        menu.IsOpen = true;
    }

    /// <summary>Opens Windows' own share dialog for the event link.</summary>
    internal void ShareLink(Uri link)
    {
        // If the share dialog can't open, the error is logged and a six-second notice suggests
        // copying the link.
        try
        {
            ShareSheet.Show(new WindowInteropHelper(this).Handle, engine.Event.Title, link);
        }
        catch (Exception exception)
        {
            Log.Warn($"Share dialog: {exception.Message}");
            engine.Show(new StudioNotice("Windows couldn't open its share dialog. Copy the link instead.", true, Seconds: 6));
        }
    }

    /// <summary>
    /// The menu is rebuilt on each click, so the checks show current state. Disabled items without
    /// checkmarks are headings.
    /// </summary>
    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        ContextMenu menu = new() { PlacementTarget = SettingsButton, Placement = System.Windows.Controls.Primitives.PlacementMode.Top };
        StudioPreferences preferences = StudioPreferences.Current;

        void Heading(string text)
        {
            menu.Items.Add(new MenuItem { Header = text, IsEnabled = false });
        }
        void Option(string text, bool selected, bool enabled, Action action)
        {
            MenuItem item = new() { Header = text, IsCheckable = true, IsChecked = selected, IsEnabled = enabled };
            item.Click += (_, _) => action();
            menu.Items.Add(item);
        }

        // Resolution is locked while broadcasting.
        Heading(engine.IsBroadcasting ? "Stream quality (stop the stream to change it)" : "Stream quality");
        Option("720p HD", engine.ProgramHeight == 720, !engine.IsBroadcasting, () => engine.SetResolutionAsync(720));
        Option("1080p Full HD", engine.ProgramHeight == 1080, !engine.IsBroadcasting, () => engine.SetResolutionAsync(1080));
        menu.Items.Add(new Separator());
        Heading("Framing");
        // Framing and switch style go through the engine, which keeps its own state. Their checks
        // are read from the preferences.
        Option("Automatic", preferences.Framing == Framing.Automatic, true, () => engine.SetFraming(Framing.Automatic));
        Option("Fill frame (crop)", preferences.Framing == Framing.Fill, true, () => engine.SetFraming(Framing.Fill));
        Option("Show whole picture", preferences.Framing == Framing.Fit, true, () => engine.SetFraming(Framing.Fit));
        menu.Items.Add(new Separator());
        Heading("Camera switch");
        Option("Cut", !preferences.Dissolve, true, () => engine.SetDissolve(false));
        Option("Dissolve", preferences.Dissolve, true, () => engine.SetDissolve(true));
        menu.Items.Add(new Separator());
        // Mirroring only affects the preview, so it is saved here and applied by Refresh.
        Option("Mirror my preview (viewers see the real picture)", preferences.MirrorPreview, true, () =>
        {
            preferences.MirrorPreview = !preferences.MirrorPreview;
            preferences.Save();
            Refresh();
        });
        // Auto-failover is only saved here.
        Option("Switch cameras automatically if one disconnects", preferences.AutoFailover, true, () =>
        {
            preferences.AutoFailover = !preferences.AutoFailover;
            preferences.Save();
        });
        // Local recording is locked while broadcasting. The label names the current codec.
        Option("Record a copy on this PC (" + (engine.Codec == VideoCodec.Hevc ? "HEVC" : "H.264") + " in Videos › WeldeRix, kept even if the internet drops)",
            preferences.RecordLocally, !engine.IsBroadcasting, () =>
        {
            preferences.RecordLocally = !preferences.RecordLocally;
            preferences.Save();
        });
        menu.Items.Add(new Separator());
        // The lines below are disabled headings that only describe the output: up to 2.8 Mbps at
        // 1080p and 1.8 Mbps below.
        string adaptive = engine.ProgramHeight >= 1080 ? "2.8" : "1.8";
        Heading($"Output: {engine.ProgramWidth}×{engine.ProgramHeight} · 30 fps");
        Heading($"Video: {(engine.Codec == VideoCodec.Hevc ? "HEVC" : "H.264")} · up to {adaptive} Mbps, adapts to your upload");
        Heading("Audio: AAC · 96 kbps · 48 kHz stereo");
        menu.IsOpen = true;
    }

    /// <summary>
    /// Opens the camera privacy page, whichever permission was denied.
    /// </summary>
    private void CenterButton_Click(object sender, RoutedEventArgs e)
    {
        ExternalLauncher.Open(new Uri("ms-settings:privacy-webcam"));
    }

    private void NoticeClose_Click(object sender, RoutedEventArgs e) => engine.DismissNotice();
    /// <summary>
    /// The action is read before the notice is dismissed and runs after, so a notice the action
    /// shows isn't cleared by this click.
    /// </summary>
    private void NoticeAction_Click(object sender, RoutedEventArgs e)
    {
        Action? action = engine.Notice?.Action;
        engine.DismissNotice();
        action?.Invoke();
    }

    private void OnKey(object sender, KeyEventArgs e)
    {
        ModifierKeys modifiers = Keyboard.Modifiers;
        // With Alt held, WPF reports Key.System and puts the real key in SystemKey.
        Key key = e.Key == Key.System ? e.SystemKey : e.Key;
        // Modifiers must match exactly, so Ctrl+Shift+Enter does nothing. Ctrl+Enter only works
        // when Ready.
        if (modifiers == ModifierKeys.Control && key == Key.Enter && engine.Status == StudioStatus.Ready)
        {
            engine.GoLive();
            e.Handled = true;
        }
        else if (modifiers == ModifierKeys.Control && key == Key.OemPeriod && engine.IsBroadcasting)
        {
            // Ctrl+. goes through the Stop button's handler so the stop is still confirmed.
            Primary_Click(this, new RoutedEventArgs());
            e.Handled = true;
        }
        else if (modifiers == (ModifierKeys.Control | ModifierKeys.Shift) && key == Key.A)
        {
            engine.Muted = !engine.Muted;
            e.Handled = true;
        }
        else if (modifiers == (ModifierKeys.Control | ModifierKeys.Shift) && key == Key.N)
        {
            engine.SelectNextCamera();
            e.Handled = true;
        }
        else if (modifiers == ModifierKeys.None && key is Key.Space or Key.Left or Key.Right or Key.Home
            && engine.OnAirMedia is VideoMedia)
        {
            // The video branch is checked first, so Left and Right skip 10 seconds when a video is
            // on air. They reach the page-turn branch only when a PDF is on air.
            switch (key)
            {
                case Key.Space: engine.TogglePlayAsync(); break;
                case Key.Home: engine.SeekAsync(0); break;
                default: engine.SkipAsync(key == Key.Right ? 10 : -10); break;
            }
            e.Handled = true;
        }
        else if (modifiers == ModifierKeys.None && key is Key.Left or Key.Right or Key.PageUp or Key.PageDown
            && engine.Media.FirstOrDefault(item => item.Id == engine.OnAirCameraId) is PdfMedia)
        {
            // Left and Page Up go back a page; Right and Page Down go forward.
            engine.TurnPageAsync(key is Key.Right or Key.PageDown ? 1 : -1);
            e.Handled = true;
        }
        else if (modifiers == ModifierKeys.Control && key is >= Key.D1 and <= Key.D9)
        {
            // Ctrl+3 gives index 2. A number past the last camera is still marked handled and does
            // nothing.
            int index = key - Key.D1;
            if (index < engine.Cameras.Count)
            {
                engine.SelectCameraAsync(engine.Cameras[index].Id);
            }
            e.Handled = true;
        }
    }

    /// <summary>
    /// This handler is async void, so e.Cancel must be set before the first await: WPF reads it as
    /// soon as the handler returns.
    /// </summary>
    private async void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // On the second pass, after shutdown, Close is let through.
        if (shutdownDone)
        {
            return;
        }

        // A close asked for while the shutdown below is still releasing the devices waits for it.
        if (shuttingDown)
        {
            e.Cancel = true;
            return;
        }

        // Only a live broadcast that wasn't already confirmed asks. Choosing Keep Streaming
        // cancels the close.
        if (engine.IsBroadcasting && !closingConfirmed &&
            !ConfirmDialog.Ask(this, "Stop streaming and close the studio?", "Your viewers will see that the event is paused.", "Stop and Close", "Keep Streaming"))
        {
            e.Cancel = true;
            return;
        }

        // The window stays open until the camera and the microphone are released, then closes itself.
        e.Cancel = true;
        // From here every further close request is cancelled until shutdown ends. Placement is
        // saved and the timers stopped before the engine is released.
        shuttingDown = true;
        WindowPlacement.Save(this, "Studio");
        clock.Stop();
        tileClock.Stop();
        await engine.DisposeAsync();
        // Exclusion is lifted only after the engine is disposed.
        HideFromCapture(false);
        shutdownDone = true;

        // Current is cleared only if a newer Studio hasn't already replaced it.
        if (ReferenceEquals(Current, this))
        {
            Current = null;
        }
        // Listeners get the event and whether it went live during this session.
        StudioClosed?.Invoke(engine.Event, engine.WentLive);

        // Posted rather than called directly, so the close runs outside this Closing handler. It
        // comes back here and passes through shutdownDone.
        Dispatcher.BeginInvoke(Close);
    }

    /// <summary>
    /// Closes without the stop-streaming question. The engine is still released before the window
    /// goes.
    /// </summary>
    internal void CloseNow()
    {
        closingConfirmed = true;
        Close();
    }

    /// <summary>Colors a button through the theme's button brushes, and only when its color actually changes.</summary>
    private void Paint(ButtonBase button, Brush? fill, Brush? text = null)
    {
        // Button-level resources with these keys take the place of the theme's brushes for this
        // button.
        void Set(string name, Brush brush) => button.Resources[name] = brush;

        // The cache key is the fill, or the text brush when there is no fill.
        Brush? color = fill ?? text;
        if (painted.TryGetValue(button, out Brush? current) && ReferenceEquals(current, color))
        {
            return;
        }
        painted[button] = color;

        // Clearing first drops whatever was set before, so a null fill brings back the theme's
        // look.
        button.Resources.Clear();
        button.ClearValue(Control.BackgroundProperty);
        button.ClearValue(Control.ForegroundProperty);

        if (fill is SolidColorBrush bold)
        {
            // Hover and pressed are 90% and 80% of the fill, for example a channel of 200 becomes
            // 180 and 160. Text is always white on a fill.
            Brush hover = Frozen(Shade(bold.Color, 0.9));
            Brush pressed = Frozen(Shade(bold.Color, 0.8));
            Set("ButtonBackground", fill);
            Set("ButtonBackgroundPointerOver", hover);
            Set("ButtonBackgroundPressed", pressed);
            Set("ButtonBorderBrush", fill);
            Set("ButtonBorderBrushPointerOver", hover);
            Set("ButtonBorderBrushPressed", pressed);
            foreach (string name in new[] { "ButtonForeground", "ButtonForegroundPointerOver", "ButtonForegroundPressed" })
            {
                Set(name, Brushes.White);
            }
        }
        else if (text != null)
        {
            foreach (string name in new[] { "ButtonForeground", "ButtonForegroundPointerOver", "ButtonForegroundPressed" })
            {
                Set(name, text);
            }
        }
    }
    /// <summary>
    /// Each channel is multiplied and truncated. Factors of 1 or less stay within a byte, and alpha
    /// becomes opaque.
    /// </summary>
    private static System.Windows.Media.Color Shade(System.Windows.Media.Color color, double factor) =>
        System.Windows.Media.Color.FromRgb((byte)(color.R * factor), (byte)(color.G * factor), (byte)(color.B * factor));

    /// <summary>
    /// A frozen brush can't change and can be used from any thread, which lets these statics be
    /// shared.
    /// </summary>
    private static Brush Frozen(System.Windows.Media.Color color)
    {
        SolidColorBrush brush = new(color);
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// GetForegroundWindow gives the active top-level window, and GetWindow walks from a window to
    /// its owner.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern IntPtr GetWindow(IntPtr window, uint command);

    /// <summary>
    /// Whether the foreground window is this one or owned by it (a menu, a dialog).
    /// </summary>
    private bool OwnsForeground()
    {
        // Follows the owner chain up from the foreground window until the handle is zero, and
        // returns true as soon as this window appears in it.
        IntPtr mine = new WindowInteropHelper(this).Handle;
        for (IntPtr window = GetForegroundWindow(); window != IntPtr.Zero; window = GetWindow(window, 4 /* GW_OWNER */))
        {
            if (window == mine)
            {
                return true;
            }
        }
        return false;
    }
}
