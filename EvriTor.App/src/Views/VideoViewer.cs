/*
 * Drives an in-app video preview: it sizes the player to the chosen output shape, shows a playback
 * clock, plays and loops a selected range, and crops or fits the picture for a reframed export. A
 * 100 ms timer runs Tick while the viewer is started, and each tick observes the current playback
 * session, stops or loops the selection, applies the crop, resizes when the source shape changes
 * and sends any queued seek. Crop position and fit choice are kept per aspect ratio and are
 * applied through the session's normalized source rectangle. The overlay's drag and nudge events
 * feed into the same crop state. Start must be called before the timer and window hooks run, and
 * Stop undoes them after calling Reset.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EvriTor.Core.Media;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Media.Playback;
using Windows.System;

namespace EvriTor.App.Views;

internal sealed class VideoViewer
{
    private readonly MainWindow window;
    private readonly MediaPlayerElement preview;
    private readonly FrameworkElement host;
    private readonly Button fullScreen;
    private readonly TextBlock clock;
    /// <summary>
    /// Returns the current selection as start, end and stored duration in seconds; it is read again
    /// on every use, so changes made elsewhere take effect at once.
    /// </summary>
    private readonly Func<(double Start, double End, double Duration)> selection;
    private readonly Action<string> report;
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(100) };
    private AppWindowPresenter? previousPresenter;
    private readonly VideoSelectionPlayback playback = new();
    private bool changingFullScreen;
    private MediaPlaybackSession? observedSession;
    private MediaPlayer? observedPlayer;
    private bool active;
    /// <summary>
    /// Latest absolute target waiting to be sent; a newer SeekTo overwrites it, so only the last
    /// request survives while a seek is in flight.
    /// </summary>
    private double? queuedSeek;
    /// <summary>
    /// True while a position change sent by FlushSeek has not yet completed; Tick clears it after
    /// one second so a lost SeekCompleted event cannot block later seeks.
    /// </summary>
    private bool seeking;
    private long seekStarted;
    private double sourceRatio = 16.0 / 9.0;
    private OutputAspectRatio aspectRatio = OutputAspectRatio.Original;
    /// <summary>
    /// Crop position for each non-original aspect ratio; a missing entry means the centre (.5, .5).
    /// </summary>
    private readonly Dictionary<OutputAspectRatio, VideoCropPosition> cropPositions = new();
    /// <summary>
    /// Fit choice for each aspect ratio; a missing entry means crop to fill.
    /// </summary>
    private readonly Dictionary<OutputAspectRatio, bool> fitModes = new();
    private ReframeOverlay cropOverlay = null!;
    private FrameworkElement cropControls = null!;
    private Button centerCrop = null!;
    private TextBlock cropHint = null!;
    private ComboBox? frameModeBox;
    private bool framingEnabled = true;
    private bool changingFrameMode;
    /// <summary>
    /// Crop position when the current drag began; pans are measured from it, and a cancelled drag
    /// restores it.
    /// </summary>
    private VideoCropPosition? dragOrigin;
    /// <summary>
    /// Poster that was hidden while reframing, kept so it can be shown again for the original
    /// shape.
    /// </summary>
    private ImageSource? originalPoster;
    /// <summary>
    /// Probe tasks still running, so CancelFramingWorkAsync can wait for all of them.
    /// </summary>
    private readonly HashSet<Task> metadataJobs = new();
    /// <summary>
    /// Set while this class changes PosterSource, so the property callback does not record that
    /// change as a new poster.
    /// </summary>
    private bool changingPoster;
    /// <summary>
    /// Limits crop errors to one report until a crop succeeds again.
    /// </summary>
    private bool cropFailureReported;
    /// <summary>
    /// Probed display width and height; when above zero they take the place of the session's
    /// natural video size.
    /// </summary>
    private int displayWidth;
    private int displayHeight;
    private CancellationTokenSource? metadataCancellation;
    /// <summary>
    /// When set, the preview is fitted inside this element's size; without it the height is capped
    /// at 600.
    /// </summary>
    private readonly FrameworkElement? boundedStage;
    public event Action<double>? PositionChanged;
    public event Action? EnteringFullScreen;

    public VideoViewer(
        MainWindow window,
        MediaPlayerElement preview,
        FrameworkElement host,
        ScrollViewer workspace,
        ReframeOverlay cropOverlay,
        FrameworkElement cropControls,
        Button centerCrop,
        TextBlock cropHint,
        Button fullScreen,
        TextBlock clock,
        Func<(double, double, double)> selection,
        Action<string> report,
        FrameworkElement? boundedStage = null)
    {
        this.window = window;
        this.preview = preview;
        this.host = host;
        this.fullScreen = fullScreen;
        this.clock = clock;
        this.selection = selection;
        this.report = report;
        this.boundedStage = boundedStage;
        // Must run first, because the overlay, crop controls and hint fields are only set here and
        // Resize and ApplyCrop use them.
        SetupReframing(cropOverlay, cropControls, centerCrop, cropHint);
        preview.Stretch = Stretch.Uniform;
        preview.IsTabStop = true;
        preview.TransportControls = new()
        {
            IsZoomButtonVisible = false,
            IsZoomEnabled = false,
            IsPlaybackRateButtonVisible = true,
            IsPlaybackRateEnabled = true
        };
        // Full-window changes can come from the built-in transport controls as well as from this
        // class, so the presenter switch is driven by the property itself.
        preview.RegisterPropertyChangedCallback(
            MediaPlayerElement.IsFullWindowProperty,
            (_, _) => FullScreenChanged());
        // Passing true also receives keys that the player has already marked handled.
        preview.AddHandler(UIElement.KeyDownEvent, new KeyEventHandler(OnViewerKeyDown), true);
        // Pressing or keying on the native progress slider ends any selection run, so the playback
        // limit does not pull the position back to the selection.
        preview.TransportControls.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler((_, args) =>
        {
            if (IsNativeSeekSlider(args.OriginalSource as DependencyObject))
            {
                playback.Complete();
            }
        }), true);
        preview.TransportControls.AddHandler(UIElement.KeyDownEvent, new KeyEventHandler((_, args) =>
        {
            if (IsNativeSeekSlider(args.OriginalSource as DependencyObject))
            {
                playback.Complete();
            }
        }), true);
        // Window size changes of the host, workspace or bounded stage all refit the preview to the
        // output shape.
        fullScreen.Click += (_, _) => ToggleFullScreen();
        host.SizeChanged += (_, _) => Resize();
        workspace.SizeChanged += (_, _) => Resize();
        if (boundedStage is not null) { boundedStage.SizeChanged += (_, _) => Resize(); }
        timer.Tick += (_, _) => Tick();
    }

    /// <summary>
    /// Calling it twice is harmless: the active flag keeps window handlers from being added a
    /// second time.
    /// </summary>
    public void Start()
    {
        if (active) { return; }
        active = true;
        window.Closed += OnWindowClosed;
        window.Activated += OnReframeWindowActivated;
        timer.Start();
        Resize();
    }

    /// <summary>
    /// Reset runs before the timer stops and handlers are removed; because Reset clears
    /// IsFullWindow, the presenter is restored while the change callback is still attached.
    /// </summary>
    public void Stop()
    {
        Reset();
        timer.Stop();
        window.Closed -= OnWindowClosed;
        window.Activated -= OnReframeWindowActivated;
        active = false;
    }

    /// <summary>
    /// Drops every session and player subscription and all reframing state, returning the viewer to
    /// an empty 16:9 preview with a zeroed clock.
    /// </summary>
    public void Reset()
    {
        playback.Complete();
        queuedSeek = null;
        seeking = false;
        if (observedSession is not null)
        {
            observedSession.SeekCompleted -= OnSeekCompleted;
        }
        if (observedPlayer is not null)
        {
            observedPlayer.MediaEnded -= OnMediaEnded;
        }
        observedPlayer = null;
        observedSession = null;
        ResetReframing();
        sourceRatio = 16.0 / 9.0;
        preview.IsFullWindow = false;
        clock.Text = "00:00 / 00:00";
        Resize();
    }

    public double Duration
    {
        get
        {
            // The stored length from the selection is combined with the player's natural duration,
            // which counts as 0 while nothing is loaded.
            var (_, _, stored) = selection();
            return VideoReview.Duration(stored, preview.MediaPlayer?.PlaybackSession
                .NaturalDuration.TotalSeconds ?? 0);
        }
    }

    /// <summary>
    /// Moves the SeekCompleted and MediaEnded handlers to the new session and player, so events
    /// from a previous source are no longer received; calling it again with the same session does
    /// nothing.
    /// </summary>
    private void ObserveSession(MediaPlaybackSession session)
    {
        if (ReferenceEquals(session, observedSession)) { return; }
        if (observedSession is not null)
        { observedSession.SeekCompleted -= OnSeekCompleted; }
        observedSession = session;
        session.SeekCompleted += OnSeekCompleted;
        if (observedPlayer is not null) { observedPlayer.MediaEnded -= OnMediaEnded; }
        observedPlayer = preview.MediaPlayer;
        if (observedPlayer is not null) { observedPlayer.MediaEnded += OnMediaEnded; }
    }

    private void OnSeekCompleted(MediaPlaybackSession sender, object args)
    {
        // Position and time are read on the event's thread before the work is posted to the UI
        // thread, so they reflect the moment the seek finished.
        var position = sender.Position.TotalSeconds;
        var completedAt = Stopwatch.GetTimestamp();
        preview.DispatcherQueue.TryEnqueue(() =>
        {
            // An event from a session that is no longer observed is ignored.
            if (!ReferenceEquals(sender, observedSession)) { return; }
            // Clearing seeking first lets FlushSeek send the target that was queued while this
            // seek ran.
            seeking = false; playback.SeekCompleted(position, completedAt); FlushSeek(sender);
        });
    }

    private void OnMediaEnded(MediaPlayer sender, object args)
    {
        preview.DispatcherQueue.TryEnqueue(() =>
        {
            // An event from an older player is ignored, and so is any event while End is zero or
            // less.
            if (!ReferenceEquals(sender, observedPlayer) || playback.End <= 0) { return; }
            if (LoopSelection)
            {
                playback.Complete();
                PlaySelection();
                return;
            }
            var end = playback.End;
            playback.Complete();
            sender.Pause();
            // Parks at the selection end, but never beyond the media's natural length.
            sender.PlaybackSession.Position = TimeSpan.FromSeconds(Math.Min(
                end, sender.PlaybackSession.NaturalDuration.TotalSeconds));
        });
    }

    public bool LoopSelection { get; set; }
    public bool IsPlaying => preview.MediaPlayer?.PlaybackSession.PlaybackState ==
        MediaPlaybackState.Playing;

    public void StepFrame(bool forward)
    {
        var player = preview.MediaPlayer;
        // Frame stepping is skipped until the media reports a positive duration.
        if (player is null || player.PlaybackSession.NaturalDuration <= TimeSpan.Zero) { return; }
        // Ends the selection run and drops pending seeks so nothing moves the frame after the
        // step.
        playback.Complete();
        queuedSeek = null; seeking = false;
        player.Pause();
        if (forward) { player.StepForwardOneFrame(); } else { player.StepBackwardOneFrame(); }
    }

    public void Seek(double seconds)
    {
        try
        {
            var session = ReadySession();
            queuedSeek = null;
            seeking = false;
            playback.Complete();
            // Passes the current position as the base, while SeekTo passes 0; this call sets the
            // position directly instead of queueing it.
            session.Position = TimeSpan.FromSeconds(VideoReview.Seek(
                session.Position.TotalSeconds, seconds, Duration));
        }
        catch (Exception exception) { report(exception.Message); }
    }

    public void ReleaseSelection() => playback.Complete();
    public void PauseForGesture() { playback.Complete(); preview.MediaPlayer?.Pause(); }

    public void TogglePlayback()
    {
        var player = preview.MediaPlayer;
        if (player is null) { return; }
        if (player.PlaybackSession.PlaybackState == MediaPlaybackState.Playing) { player.Pause(); }
        else { player.Play(); }
    }

    /// <summary>
    /// Goes through the queue, so a burst of calls while a seek is in flight sends only the last
    /// target once the first one completes.
    /// </summary>
    public void SeekTo(double seconds)
    {
        try
        {
            var session = ReadySession();
            ObserveSession(session);
            playback.Complete();
            queuedSeek = VideoReview.Seek(0, seconds, Duration);
            FlushSeek(session);
        }
        catch (Exception exception) { report(exception.Message); }
    }

    private void FlushSeek(MediaPlaybackSession session)
    {
        // Does nothing if no target is queued or a seek is still running; the target stays queued
        // in the second case.
        if (queuedSeek is not { } target || seeking) { return; }
        queuedSeek = null;
        // A target within 0.01 s of the current position is dropped, because no seek is sent and
        // no SeekCompleted event would clear the flag.
        if (Math.Abs(session.Position.TotalSeconds - target) < 0.01) { return; }
        seeking = true;
        seekStarted = Stopwatch.GetTimestamp();
        session.Position = TimeSpan.FromSeconds(target);
    }

    public void SetAspectRatio(OutputAspectRatio aspect)
    {
        // A drag in progress is cancelled so its start position is not applied under the new
        // ratio.
        cropOverlay.CancelGesture();
        aspectRatio = aspect;
        Resize();
        ApplyCrop();
    }

    /// <summary>
    /// Walks up from the event source to the nearest Slider and answers only for that slider, so a
    /// slider nested elsewhere further up is never reached.
    /// </summary>
    private static bool IsNativeSeekSlider(DependencyObject? node)
    {
        while (node is not null)
        {
            if (node is Slider slider)
            {
                return slider.Name == "ProgressSlider";
            }
            node = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(node);
        }
        return false;
    }

    public void PlaySelection()
    {
        try
        {
            var session = ReadySession();
            var (start, end, _) = selection();
            queuedSeek = null;
            seeking = false;
            ObserveSession(session);
            // Begin may refuse the range, and then nothing plays.
            if (!playback.Begin(start, end, Duration)) { return; }
            // When the player is already within 0.01 s of the start, setting the position would
            // raise no SeekCompleted, so the seek is reported as finished here with no timestamp.
            if (Math.Abs(session.Position.TotalSeconds - start) < 0.01)
            {
                playback.SeekCompleted(start, null);
            }
            else
            {
                session.Position = TimeSpan.FromSeconds(start);
            }
            preview.MediaPlayer.Play();
        }
        catch (Exception exception) { report(exception.Message); }
    }

    /// <summary>
    /// Throws InvalidOperationException until the media has a positive duration.
    /// </summary>
    public double Position => ReadySession().Position.TotalSeconds;

    private MediaPlaybackSession ReadySession()
    {
        var session = preview.MediaPlayer?.PlaybackSession;
        if (session is null || session.NaturalDuration <= TimeSpan.Zero)
        {
            throw new InvalidOperationException(
                "Wait for the video to load before using playback controls.");
        }
        return session;
    }

    private void Tick()
    {
        static string Time(double seconds)
        {
            // Non-finite values show as 0, and the value is limited to 0 to 86400 seconds; for
            // example 65 gives "01:05" and 3725 gives "1:02:05".
            var value = TimeSpan.FromSeconds(Math.Clamp(
                double.IsFinite(seconds) ? seconds : 0, 0, 86400));
            return value.ToString(seconds >= 3600 ? @"h\:mm\:ss" : @"mm\:ss");
        }
        var player = preview.MediaPlayer;
        if (player is null) { return; }
        var session = player.PlaybackSession;
        ObserveSession(session);
        var position = session.Position.TotalSeconds;
        var now = Stopwatch.GetTimestamp();
        var duration = session.NaturalDuration.TotalSeconds;
        // The stop check runs only while playing, before the crop, resize and seek work of this
        // tick.
        var shouldStopSelection = session.PlaybackState == MediaPlaybackState.Playing &&
            playback.ObserveAndShouldStop(position, duration, now, session.PlaybackRate);
        ApplyCrop();
        if (session.NaturalVideoWidth > 0 && session.NaturalVideoHeight > 0)
        {
            // Uses probed dimensions when known, and the session's natural size otherwise.
            var actual = (double)FrameSourceWidth / FrameSourceHeight;
            // A change above 0.001 in the ratio refits the preview; smaller differences are
            // ignored so rounding does not cause a resize on every tick.
            if (Math.Abs(sourceRatio - actual) > 0.001) { sourceRatio = actual; Resize(); }
        }
        if (seeking && Stopwatch.GetElapsedTime(seekStarted) > TimeSpan.FromSeconds(1))
        { seeking = false; }
        FlushSeek(session);
        PositionChanged?.Invoke(position);
        clock.Text = $"{Time(position)} / {Time(duration)}";
        // The playing state is checked again because the work above may have changed it.
        if (shouldStopSelection && playback.End > 0 &&
            session.PlaybackState == MediaPlaybackState.Playing)
        {
            if (LoopSelection)
            {
                playback.Complete();
                PlaySelection();
                return;
            }
            // The end is clamped to 0 through the duration, or to 0 when the duration is zero or
            // negative.
            var end = Math.Clamp(playback.End, 0, Math.Max(0, duration));
            playback.Complete();
            player.Pause();
            session.Position = TimeSpan.FromSeconds(end);
        }
    }

    private void Resize()
    {
        // While full window the player fills the screen, and before layout the host has no width,
        // so sizing is skipped.
        if (preview.IsFullWindow || host.ActualWidth <= 0) { return; }
        var ratio = aspectRatio switch
        {
            OutputAspectRatio.Portrait => 9.0 / 16.0,
            OutputAspectRatio.Square => 1,
            OutputAspectRatio.Landscape => 16.0 / 9.0,
            _ => sourceRatio
        };
        // Two pixels are kept free. For example, a host 802 wide with no bounded stage gives 800
        // by 600 of room: portrait takes height 600 and width 337.5, and landscape takes height
        // 450 and width 800.
        var availableWidth = Math.Max(1, (boundedStage?.ActualWidth ?? host.ActualWidth) - 2);
        var availableHeight = boundedStage is null
            ? 600 : Math.Max(1, boundedStage.ActualHeight - 2);
        var height = Math.Min(availableHeight, availableWidth / ratio);
        var width = Math.Min(availableWidth, height * ratio);
        // Sizes are only written when they differ by more than half a pixel, or when they are
        // still unset (NaN), to avoid needless layout passes.
        if (width > 0 && (double.IsNaN(preview.Width) || Math.Abs(preview.Width - width) > 0.5))
        { preview.Width = width; }
        if (Math.Abs(preview.Height - height) > 0.5 || double.IsNaN(preview.Height))
        { preview.Height = height; }
        // With a bounded stage the crop overlay is sized to match the preview exactly.
        if (boundedStage is not null) { cropOverlay.Width = width; cropOverlay.Height = height; }
    }

    internal void ToggleFullScreen()
    {
        if (preview.MediaPlayer is null) { return; }
        preview.IsFullWindow = !preview.IsFullWindow;
        // Focus moves to the player so that Escape and F reach OnViewerKeyDown in full screen.
        if (preview.IsFullWindow) { preview.Focus(FocusState.Programmatic); }
    }

    private void OnViewerKeyDown(object sender, KeyRoutedEventArgs args)
    {
        if (args.Key == VirtualKey.Escape && preview.IsFullWindow)
        {
            preview.IsFullWindow = false;
            args.Handled = true;
            return;
        }
        // F toggles full screen except while typing in a TextBox or NumberBox.
        if (args.Key != VirtualKey.F || args.OriginalSource is TextBox or NumberBox)
        {
            return;
        }
        ToggleFullScreen();
        args.Handled = true;
    }

    private void FullScreenChanged()
    {
        // The catch block below sets IsFullWindow, which calls this method again; the flag stops
        // that nested call.
        if (changingFullScreen) { return; }
        changingFullScreen = true;
        try
        {
            if (preview.IsFullWindow)
            {
                cropOverlay.CancelGesture();
                EnteringFullScreen?.Invoke();
                // The current presenter is saved so leaving full screen can restore the same
                // window state.
                previousPresenter = window.AppWindow.Presenter;
                window.AppWindow.SetPresenter(AppWindowPresenterKind.FullScreen);
            }
            else
            {
                if (previousPresenter is not null)
                {
                    window.AppWindow.SetPresenter(previousPresenter);
                }
                previousPresenter = null;
                Resize();
                // Focus returns to the button so keyboard users are not left on the shrunk player.
                fullScreen.Focus(FocusState.Programmatic);
            }
            fullScreen.Content = preview.IsFullWindow ? "Exit full screen" : "Full screen";
        }
        catch (Exception exception)
        {
            // A failed presenter switch is undone: full window is cleared, the old presenter is
            // restored on a best-effort basis and the button text is reset.
            preview.IsFullWindow = false;
            if (previousPresenter is not null)
            {
                try { window.AppWindow.SetPresenter(previousPresenter); } catch { }
            }
            previousPresenter = null;
            fullScreen.Content = "Full screen";
            report("Full screen is unavailable. " + exception.Message);
        }
        finally
        {
            changingFullScreen = false;
            // The crop overlay's visibility depends on full window state, so it is refreshed after
            // every change.
            ApplyCrop();
        }
    }

    private void OnWindowClosed(object sender, WindowEventArgs args) => Stop();

    /// <summary>
    /// The Original ratio never fits, and any ratio with no stored choice crops.
    /// </summary>
    private bool Fit => aspectRatio != OutputAspectRatio.Original &&
        fitModes.GetValueOrDefault(aspectRatio);

    private int FrameSourceWidth => displayWidth > 0 ? displayWidth :
        (int)(preview.MediaPlayer?.PlaybackSession.NaturalVideoWidth ?? 0);
    private int FrameSourceHeight => displayHeight > 0 ? displayHeight :
        (int)(preview.MediaPlayer?.PlaybackSession.NaturalVideoHeight ?? 0);
    /// <summary>
    /// Returned only when cropping to a non-original shape; null means export the whole picture,
    /// either because the shape is Original or because the picture is fitted.
    /// </summary>
    internal VideoCropPosition? ExportCrop => aspectRatio != OutputAspectRatio.Original && !Fit ? CropPosition : null;
    private VideoCropPosition CropPosition => cropPositions.GetValueOrDefault(aspectRatio) ?? new(.5, .5);

    internal void SetSourceDimensions(int width, int height)
    {
        displayWidth = width;
        displayHeight = height;
        // Sets the ratio from the given size; it is not rejected when height is zero.
        sourceRatio = (double)width / height;
        Resize();
        ApplyCrop();
    }

    /// <summary>
    /// Probes the file in the background; starting a new probe cancels the previous one, and only
    /// the latest probe that is still uncancelled may apply its size.
    /// </summary>
    internal void ReadSourceDimensions(MediaTools tools, string path)
    {
        metadataCancellation?.Cancel();
        var cancellation = new CancellationTokenSource();
        metadataCancellation = cancellation;
        var job = JobAsync();
        metadataJobs.Add(job);
        _ = CompleteAsync();
        async Task JobAsync()
        {
            try
            {
                var info = await new MediaProcessor(tools.Ffmpeg, tools.Ffprobe).ProbeAsync(path, cancellation.Token);
                // Checks that this probe is still the current one and has not been cancelled, so a
                // late result cannot override a newer file or a reset.
                if (ReferenceEquals(metadataCancellation, cancellation) &&
                    !cancellation.IsCancellationRequested) { SetSourceDimensions(info.Width, info.Height); }
            }
            catch (Exception) { }
            finally
            {
                // The field is only cleared when it still points at this probe, so a newer probe's
                // token is left in place.
                if (ReferenceEquals(metadataCancellation, cancellation)) { metadataCancellation = null; }
                cancellation.Dispose();
            }
        }
        // Keeps the job in metadataJobs until it finishes, whether it succeeds or fails.
        async Task CompleteAsync()
        {
            try { await job; }
            finally { metadataJobs.Remove(job); }
        }
    }

    internal void CancelFramingWork()
    {
        cropOverlay.CancelGesture();
        metadataCancellation?.Cancel();
    }
    internal async Task CancelFramingWorkAsync()
    {
        CancelFramingWork();
        // A copy of the set is awaited, because each finished job removes itself from it.
        await Task.WhenAll(metadataJobs.ToArray());
    }

    private void SetupReframing(
        ReframeOverlay overlay,
        FrameworkElement controls,
        Button center,
        TextBlock hint)
    {
        cropOverlay = overlay;
        cropControls = controls;
        centerCrop = center;
        cropHint = hint;
        // Index 0 means crop to fill and index 1 means fit; ApplyCrop keeps the selection in step
        // with the stored fit mode.
        frameModeBox = new() { Header = "Fill the frame", SelectedIndex = 0, MinWidth = 220 };
        frameModeBox.Items.Add("Crop to fill");
        frameModeBox.Items.Add("Fit whole picture");
        AutomationProperties.SetName(frameModeBox, "Crop or fit the picture");
        ToolTipService.SetToolTip(frameModeBox,
            "Crop fills the new shape. Fit keeps everything, with dark bars.");
        frameModeBox.SelectionChanged += (_, _) =>
        {
            // Skipped while ApplyCrop sets the index itself, so syncing the box does not write a
            // fit mode back.
            if (!changingFrameMode) { SetFit(frameModeBox.SelectedIndex == 1); }
        };
        if (controls is Panel panel) { panel.Children.Insert(0, frameModeBox); }
        overlay.AddHandler(UIElement.KeyDownEvent, new KeyEventHandler(OnViewerKeyDown), true);
        // The start position is remembered and playback is paused so the frame stays still while
        // it is dragged.
        overlay.DragStarted += () => { dragOrigin = CropPosition; PauseForGesture(); };
        overlay.Dragged += (x, y) => MoveCrop(dragOrigin ?? CropPosition, x, y);
        overlay.DragEnded += cancel =>
        {
            // A cancelled drag puts the crop back where it was when the drag began.
            if (cancel && dragOrigin is { } origin) { cropPositions[aspectRatio] = origin; }
            dragOrigin = null;
            ApplyCrop();
        };
        // Nudges move from the current position, not from a drag origin.
        overlay.Nudged += (x, y) => { PauseForGesture(); MoveCrop(CropPosition, x, y); };
        center.Click += (_, _) => { overlay.CancelGesture(); SetCropPosition(new(.5, .5)); };
        host.SizeChanged += (_, _) => overlay.CancelGesture();
        // A new non-null poster set elsewhere is recorded as the original, then hidden or kept
        // according to the current shape.
        preview.RegisterPropertyChangedCallback(MediaPlayerElement.PosterSourceProperty,
            (_, _) => { if (!changingPoster && preview.PosterSource is not null)
            { originalPoster = preview.PosterSource; UpdatePoster(); } });
    }

    /// <summary>
    /// Replaces all stored framing. A given position means crop at that spot; no position on a
    /// non-original shape means fit.
    /// </summary>
    internal void LoadFraming(OutputAspectRatio aspect, VideoCropPosition? position)
    {
        cropOverlay.CancelGesture();
        cropPositions.Clear();
        fitModes.Clear();
        if (position is { } requestedPosition) { cropPositions[aspect] = requestedPosition; }
        else if (aspect != OutputAspectRatio.Original) { fitModes[aspect] = true; }
        SetAspectRatio(aspect);
    }

    internal void SetFit(bool fit)
    {
        // With framing disabled or the Original shape, the fit choice is not stored and the
        // controls are only refreshed.
        if (!framingEnabled || aspectRatio == OutputAspectRatio.Original) { ApplyCrop(); return; }
        cropOverlay.CancelGesture();
        fitModes[aspectRatio] = fit;
        ApplyCrop();
    }

    internal void SetCropPosition(VideoCropPosition position)
    {
        // Ignored when framing is disabled, the shape is Original or the picture is fitted, so no
        // position is stored in those cases.
        if (!framingEnabled || aspectRatio == OutputAspectRatio.Original || Fit) { return; }
        var session = preview.MediaPlayer?.PlaybackSession;
        if (session is not null && session.NaturalVideoWidth > 0 && session.NaturalVideoHeight > 0)
        {
            VideoFraming.SourceCrop(
                FrameSourceWidth, FrameSourceHeight, aspectRatio, position);
        }
        cropPositions[aspectRatio] = position;
        ApplyCrop();
    }

    internal void SetFramingEnabled(bool enabled)
    {
        framingEnabled = enabled;
        if (!enabled) { cropOverlay.CancelGesture(); }
        ApplyCrop();
    }

    /// <summary>
    /// Turns a pointer movement into a new position through VideoFraming.Pan, using the preview's
    /// on-screen size, and does nothing until the video has a nonzero natural size.
    /// </summary>
    private void MoveCrop(VideoCropPosition initial, double deltaX, double deltaY)
    {
        var session = preview.MediaPlayer?.PlaybackSession;
        if (!framingEnabled || aspectRatio == OutputAspectRatio.Original || Fit || session is null ||
            session.NaturalVideoWidth == 0 || session.NaturalVideoHeight == 0) { return; }
        SetCropPosition(VideoFraming.Pan(FrameSourceWidth, FrameSourceHeight,
            aspectRatio, initial, deltaX, deltaY, preview.ActualWidth, preview.ActualHeight));
    }

    /// <summary>
    /// Pushes the stored crop or fit choice to the session and updates the overlay, the controls,
    /// the hint text and the poster.
    /// </summary>
    private void ApplyCrop()
    {
        var session = preview.MediaPlayer?.PlaybackSession;
        var loaded = session is not null && session.NaturalVideoWidth > 0 &&
            session.NaturalVideoHeight != 0;
        var reframing = aspectRatio != OutputAspectRatio.Original;
        cropControls.Visibility = reframing ? Visibility.Visible : Visibility.Collapsed;
        var moving = false;
        try
        {
            if (loaded && Fit)
            {
                // Fitting shows the whole source (0, 0, 1, 1), and it is only assigned when it
                // differs.
                var whole = new Windows.Foundation.Rect(0, 0, 1, 1);
                if (session!.NormalizedSourceRect != whole) { session.NormalizedSourceRect = whole; }
                cropFailureReported = false;
            }
            else if (loaded)
            {
                var sourceWidth = FrameSourceWidth;
                var sourceHeight = FrameSourceHeight;
                var crop = VideoFraming.SourceCrop(
                    sourceWidth,
                    sourceHeight,
                    aspectRatio,
                    CropPosition);
                // The pixel crop is divided by the source size: a crop at X 480 with width 960 on
                // a 1920-wide source gives 0.25 and 0.5.
                var rect = new Windows.Foundation.Rect(
                    (double)crop.X / sourceWidth,
                    (double)crop.Y / sourceHeight,
                    (double)crop.Width / sourceWidth,
                    (double)crop.Height / sourceHeight);
                if (session!.NormalizedSourceRect != rect) { session.NormalizedSourceRect = rect; }
                // The overlay only allows dragging when the crop is smaller than the source in
                // some direction, since otherwise there is nothing to move.
                moving = reframing &&
                    (crop.Width < sourceWidth || crop.Height < sourceHeight);
                cropFailureReported = false;
            }
        }
        catch (Exception exception)
        {
            // Reported once until a crop succeeds, because this method runs on every timer tick.
            if (!cropFailureReported)
            {
                cropFailureReported = true;
                report("Windows could not show this crop. " + exception.Message);
            }
        }
        // The overlay is hidden in full screen even when the crop can move.
        cropOverlay.Visibility = moving && !preview.IsFullWindow
            ? Visibility.Visible : Visibility.Collapsed;
        cropOverlay.IsEnabled = framingEnabled && moving;
        centerCrop.IsEnabled = framingEnabled && moving;
        cropHint.Text = !loaded ? "Load the video to position the crop." :
            Fit ? "The whole picture is kept, with dark bars filling the rest of the frame." :
            moving ? "Drag the picture to choose what stays in the frame. Arrow keys also move it."
            : "The video already fits this shape.";
        if (frameModeBox is not null)
        {
            // Guards the SelectionChanged handler while the box is set from state.
            changingFrameMode = true;
            try
            {
                frameModeBox.SelectedIndex = Fit ? 1 : 0;
                frameModeBox.IsEnabled = framingEnabled && reframing;
            }
            finally { changingFrameMode = false; }
        }
        UpdatePoster();
    }

    private void UpdatePoster()
    {
        changingPoster = true;
        try
        {
            // A poster whose shape differs from the probed display size by more than 3% is
            // discarded. For example, a 1280×720 poster for a 1080×1920 display gives 1.778 /
            // 0.5625 − 1 ≈ 2.16.
            if (originalPoster is BitmapSource stale && stale.PixelWidth > 0 && stale.PixelHeight > 0 &&
                displayWidth > 0 && displayHeight > 0 && Math.Abs(
                    (double)stale.PixelWidth / stale.PixelHeight / (
                        (double)displayWidth / displayHeight) - 1) > .03)
            {
                originalPoster = null;
                preview.PosterSource = null;
            }
            // A non-original shape hides the poster and keeps it, and the Original shape brings it
            // back if nothing else has been set.
            if (aspectRatio != OutputAspectRatio.Original)
            {
                if (preview.PosterSource is not null) { originalPoster = preview.PosterSource; }
                preview.PosterSource = null;
            }
            else if (originalPoster is not null && preview.PosterSource is null)
            {
                preview.PosterSource = originalPoster;
            }
        }
        finally { changingPoster = false; }
    }

    /// <summary>
    /// Cancels any probe, clears per-shape framing, returns to the Original shape and hides the
    /// crop UI.
    /// </summary>
    private void ResetReframing()
    {
        metadataCancellation?.Cancel();
        metadataCancellation = null;
        cropOverlay.CancelGesture();
        cropPositions.Clear();
        fitModes.Clear();
        aspectRatio = OutputAspectRatio.Original;
        originalPoster = null;
        cropFailureReported = false;
        displayWidth = displayHeight = 0;
        changingPoster = true;
        // The guard keeps the poster callback from recording this change.
        try { preview.PosterSource = null; } finally { changingPoster = false; }
        cropOverlay.Visibility = cropControls.Visibility = Visibility.Collapsed;
    }

    private void OnReframeWindowActivated(object sender, WindowActivatedEventArgs args)
    {
        // Losing window focus cancels any crop drag, so a drag does not stay active while the
        // window is inactive.
        if (args.WindowActivationState == WindowActivationState.Deactivated)
        {
            cropOverlay.CancelGesture();
        }
    }
}
