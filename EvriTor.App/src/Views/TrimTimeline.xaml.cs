/*
 * Displays a video trim timeline: two grips mark the start and end of the trim, a playhead shows
 * the current position, the areas outside the trim are shaded, and the strip also shows a time
 * ruler, thumbnail frames and a waveform. Pointer, arrow-key and wheel input goes through
 * BeginBoundaryGesture, UpdateBoundary, then CommitGesture or CancelGesture into the shared
 * TrimSession. Every change then ends in Refresh and Draw, which place the visuals from
 * Session.Range, position and the visible window view. The view is a manual zoom range when one is
 * set, or otherwise Session.Window(focused). When the view changes, frames and the waveform reload
 * in the background, and a generation counter plus a cancellation source drop results that are out
 * of date. Seeks are raised as events, and the last requested target holds back stale playback
 * reports for up to two seconds.
 */
using System.Runtime.InteropServices;
using EvriTor.Core.Media;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Foundation;
using Windows.System;
using Windows.UI.Core;
namespace EvriTor.App.Views;

public sealed partial class TrimTimeline : UserControl
{
    private readonly TrimHandle startHandle;
    private readonly TrimHandle endHandle;
    /// <summary>
    /// Time range currently mapped onto the strip's width; every pixel-to-time and time-to-pixel
    /// conversion here uses it.
    /// </summary>
    private TrimRange view;
    /// <summary>
    /// Pixel distance within which a dragged edge snaps to the playhead time captured when the
    /// gesture began.
    /// </summary>
    private const double SnapDistance = 8;
    private string? sourcePath;
    private string? sourceIdentity;
    /// <summary>
    /// Cancels the in-flight frame and waveform load; frameGeneration is bumped on each new load or
    /// CancelWork, so older continuations see a mismatch and stop.
    /// </summary>
    private CancellationTokenSource? frameCancellation;
    private int frameGeneration;
    /// <summary>
    /// Frame and waveform tasks still running, kept so CancelWorkAsync can wait for them.
    /// </summary>
    private readonly HashSet<Task> frameJobs = [];
    /// <summary>
    /// scrubbing starts after a 3 px drag; cancelling guards against re-entry while captures are
    /// released; invalidInput marks a rejected external edit that Undo or Reset can clear.
    /// </summary>
    private bool focused, scrubbing, pointerDown, cancelling, invalidInput;
    /// <summary>
    /// Null outside a grip gesture; true while the start grip is edited and false for the end grip.
    /// </summary>
    private bool? boundary;
    private double pressX, initialPosition, position, grabOffset;
    /// <summary>
    /// Pointer that owns the current gesture; while it is set, any other press is ignored.
    /// </summary>
    private uint? pointerId;
    /// <summary>
    /// Last seek target and the tick it was sent; UpdatePosition uses them to ignore playback
    /// reports that predate the seek.
    /// </summary>
    private double? pendingPosition;
    private long pendingSince;
    /// <summary>
    /// Manual wheel zoom or pan window; null means the view comes from Session.Window.
    /// </summary>
    private TrimRange? zoom;
    /// <summary>
    /// Width and view the ruler labels were last built for; the -1 forces the first build.
    /// </summary>
    private double drawnWidth = -1;
    private TrimRange drawnView;
    private Microsoft.UI.Dispatching.DispatcherQueueTimer? frameDebounce;
    /// <summary>
    /// Set by CancelWork and cleared only by LoadSource; while set, frame loads, debounced reloads
    /// and duration updates do nothing.
    /// </summary>
    private bool workSuspended;

    public event Action? RangeChanged;
    public event Action<double>? SeekRequested;
    public event Action? GestureStarted;
    public event Action? GestureCancelled;
    public TrimSession Session { get; } = new();
    public bool PlaybackReady { get; set; }
    public bool EditingEnabled { get; set; } = true;
    public string? Ffmpeg { get; set; }
    /// <summary>
    /// The view tracks the trim range only in focused mode without a manual zoom.
    /// </summary>
    private bool FollowsRange => zoom is null && focused;

    public TrimTimeline()
    {
        InitializeComponent();
        startHandle = MakeHandle(true);
        endHandle = MakeHandle(false);
        Overlay.Children.Add(startHandle);
        Overlay.Children.Add(endHandle);
        // Registered with handledEventsToo, so the handler runs even when an inner element already
        // handled the press; the pointerId and boundary checks in OnStripPressed stop a second
        // gesture from starting.
        Strip.AddHandler(PointerPressedEvent,
            new PointerEventHandler(OnStripPressed), true);
        Strip.PointerMoved += OnStripMoved;
        Strip.PointerReleased += OnStripReleased;
        // Skipped while cancelling, because CommitGesture and CancelGesture release capture
        // themselves and would otherwise cancel the gesture they just ended.
        Strip.PointerCaptureLost += (_, args) =>
        {
            if (!cancelling && pointerId == args.Pointer.PointerId) CancelGesture();
        };
        Strip.PointerCanceled += (_, args) =>
        {
            if (pointerId == args.Pointer.PointerId) CancelGesture();
        };
        // Ruler presses use the same handler; positions are still measured against Strip.
        Ruler.PointerPressed += OnStripPressed;
        Strip.PointerWheelChanged += OnStripWheel;
        // Added with handledEventsToo, so Escape and Ctrl+Z/Y still reach the timeline after a
        // child such as a grip has handled the key.
        AddHandler(KeyDownEvent, new KeyEventHandler(OnTimelineKeyDown), true);
        IsEnabledChanged += (_, _) =>
        {
            if (!IsEnabled) CancelGesture();
            Refresh();
        };
    }

    /// <summary>
    /// Builds one grip; start selects the start or end edge for every handler attached below.
    /// </summary>
    private TrimHandle MakeHandle(bool start)
    {
        TrimHandle handle = new()
        {
            Owner = this, IsStart = start, Width = 26, Height = 42,
            IsTabStop = true,
            Template = (Microsoft.UI.Xaml.Controls.ControlTemplate)
                Resources["TrimGripTemplate"],
            UseSystemFocusVisuals = true,
            Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(
                Microsoft.UI.Colors.Coral),
            Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(
                Microsoft.UI.Colors.Black),
            BorderBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(
                Microsoft.UI.Colors.White),
            BorderThickness = new Microsoft.UI.Xaml.Thickness(1),
            CornerRadius = new Microsoft.UI.Xaml.CornerRadius(5),
            Content = new Microsoft.UI.Xaml.Controls.TextBlock
            {
                Text = start ? "[" : "]", FontSize = 22,
                HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center,
            },
            HorizontalContentAlignment =
                Microsoft.UI.Xaml.HorizontalAlignment.Center,
            VerticalContentAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center,
        };
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(
            handle, start ? "Trim start" : "Trim end");
        Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(handle,
            "Drag to trim. Arrow keys: 0.1 sec; Shift+arrow: 1 sec.");
        // The start grip spans 3 to 45 px and the end grip 51 to 93 px, so when both edges sit at
        // the same time the grips stay separately clickable.
        Microsoft.UI.Xaml.Controls.Canvas.SetTop(handle, start ? 3 : 51);

        handle.PointerPressed += (_, args) =>
        {
            if (!EditingEnabled || !PlaybackReady || !IsEnabled ||
                !args.GetCurrentPoint(handle).Properties.IsLeftButtonPressed) return;
            // Only one pointer gesture runs at a time.
            if (pointerId is not null) return;
            handle.CancelDirectManipulations();
            handle.Focus(FocusState.Pointer);
            BeginBoundaryGesture(start);
            pointerId = args.Pointer.PointerId;
            // Offset between the press point and the edge's pixel, so the edge keeps its distance
            // from the cursor: edge at 200 px, press at 205 gives 5; moving to 305 places the edge
            // at 300.
            grabOffset = args.GetCurrentPoint(Strip).Position.X -
                TrimTimelineMath.PositionAt(start
                    ? Session.Range.Start : Session.Range.End,
                    Strip.ActualWidth, view);
            // Capture goes to Strip, not the grip, so OnStripMoved and OnStripReleased receive the
            // drag and follow the boundary branch.
            Strip.CapturePointer(args.Pointer);
            args.Handled = true;
        };
        handle.KeyDown += (_, args) =>
        {
            if (!EditingEnabled || !PlaybackReady || !IsEnabled ||
                args.Key is not (VirtualKey.Left or VirtualKey.Right)) return;
            // Auto-repeated KeyDown events continue the open gesture instead of starting a new
            // one.
            if (!Session.InGesture) BeginBoundaryGesture(start);
            // Step is 1 s with Shift, otherwise 0.1 s: an end at 10.0 with Shift+Right asks for
            // 11.0, which ClampBoundary may then limit.
            double step = InputKeyboardSource.GetKeyStateForCurrentThread(
                VirtualKey.Shift).HasFlag(CoreVirtualKeyStates.Down) ? 1 : .1;
            double current = start ? Session.Range.Start : Session.Range.End;
            UpdateBoundary(current +
                (args.Key == VirtualKey.Left ? -step : step));
            args.Handled = true;
        };
        handle.KeyUp += (_, args) =>
        {
            if (args.Key is VirtualKey.Left or VirtualKey.Right)
            {
                // Releasing the arrow commits, so the repeats of a held key form one gesture.
                CommitGesture();
                args.Handled = true;
            }
        };
        handle.LostFocus += (_, _) =>
        {
            // Commits a keyboard gesture left open when focus moves before key-up; pointer
            // gestures end on release or cancel instead.
            if (Session.InGesture && pointerId is null) CommitGesture();
        };
        return handle;
    }

    public void LoadSource(string path, double duration, double start, double end,
        double maximumLength = double.PositiveInfinity)
    {
        // CancelWork sets workSuspended, so it must be cleared afterwards, or this load's frames
        // would never be fetched.
        CancelWork();
        workSuspended = false;
        sourcePath = path;
        // File fingerprint taken now; LoadFrames drops frames if it differs by the time they
        // arrive.
        sourceIdentity = Identity(path);
        zoom = null;
        Session.Load(duration, start, end, maximumLength);
        // Starts in trim view for long clips with a short trim: 600 s with a 60 s range gives
        // focused, because 60 < 300 and 600 > 180.
        focused = duration > 180 && Session.Range.Length < duration / 2;
        ViewButton.IsChecked = focused;
        invalidInput = false;
        // Forced reload, because the source changed even if the window did not.
        RefreshView(true);
    }

    public void UpdateDuration(double duration)
    {
        // Ignores tiny differences: with Session.Duration 12.345, a report of 12.3452 rounds to
        // 12.345 and is skipped.
        if (workSuspended || duration <= 0 || !double.IsFinite(duration) ||
            Math.Abs(Session.Duration - Math.Round(duration, 3)) < .0005) return;
        CancelGesture();
        zoom = null;
        Session.UpdateDuration(duration);
        RefreshView(true);
        RangeChanged?.Invoke();
    }

    /// <summary>
    /// Enables Undo and Reset so the user can clear the rejected state; the message goes into the
    /// frame status line.
    /// </summary>
    public void RejectInput(string message)
    {
        invalidInput = true;
        Refresh();
        FrameStatus.Text = message;
    }

    public void SetRange(double start, double end)
    {
        Session.SetRange(start, end);
        invalidInput = false;
        // Re-windows only outside a gesture, so the view doesn't move under an active drag.
        if (!Session.InGesture && FollowsRange && view != Session.Window(true))
            RefreshView();
        else Refresh();
        RangeChanged?.Invoke();
    }

    public void SetBoundary(double value, bool start)
    {
        if (!EditingEnabled || !PlaybackReady) return;
        var clamped = Session.ClampBoundary(value, start);
        SetRange(clamped.Start, clamped.End);
    }

    public void BeginBoundaryGesture(bool start)
    {
        // CancelGesture first ends any earlier gesture, restoring its playhead, before this one
        // records initialPosition.
        if (!EditingEnabled || !Session.CanEdit || !IsEnabled) return;
        CancelGesture();
        boundary = start;
        // Playhead restored on cancel, and the snap target while dragging.
        initialPosition = position;
        Session.BeginGesture();
        GestureStarted?.Invoke();
    }

    public void UpdateBoundary(double value)
    {
        if (boundary is not { } start || !Session.InGesture) return;
        var clamped = Session.ClampBoundary(value, start);
        Session.PreviewRange(clamped.Start, clamped.End);
        // The playhead follows the edited edge and a seek is requested, so playback shows that
        // edge.
        position = start ? clamped.Start : clamped.End;
        Refresh();
        RangeChanged?.Invoke();
        RequestSeek(position);
    }

    public void CommitGesture()
    {
        if (Session.InGesture) Session.CommitGesture();
        // Read before the flags reset below; only grip edits and scrubs end with a seek.
        bool seek = boundary is not null || scrubbing;
        boundary = null; scrubbing = false; pointerDown = false; pointerId = null;
        // The flag stays set while captures are released, so the PointerCaptureLost handler does
        // not cancel the gesture just committed.
        cancelling = true;
        Strip.ReleasePointerCaptures();
        cancelling = false;
        if (FollowsRange && view != Session.Window(true)) RefreshView();
        else Refresh();
        if (seek) RequestSeek(position);
    }

    public void CancelGesture()
    {
        // Releasing capture can raise PointerCaptureLost and re-enter here; the guard stops that.
        if (cancelling) return;
        bool wasActive = Session.InGesture || scrubbing;
        Session.CancelGesture();
        boundary = null; scrubbing = false; pointerDown = false; pointerId = null;
        cancelling = true;
        Strip.ReleasePointerCaptures();
        cancelling = false;
        // Playhead restore, notifications and seek happen only if a gesture or scrub was actually
        // active.
        if (wasActive)
        {
            position = initialPosition;
            RangeChanged?.Invoke();
            GestureCancelled?.Invoke();
            RequestSeek(position);
        }
        Refresh();
    }

    public void Undo()
    {
        CancelGesture();
        // With a rejected input pending, Undo only clears that state through Changed and leaves
        // session history alone.
        if (!invalidInput) Session.Undo();
        Changed();
    }
    public void Redo()
    {
        CancelGesture();
        Session.Redo();
        Changed();
    }
    public void ResetTrim()
    {
        CancelGesture();
        Session.Reset();
        Changed();
    }

    public void MarkSaved(TrimRange snapshot, bool updateResetTarget = true)
    {
        Session.MarkSaved(snapshot, updateResetTarget);
        Refresh();
    }

    public void UpdatePosition(double value)
    {
        if (Session.InGesture || scrubbing || !double.IsFinite(value)) return;
        // Holds back stale reports after a seek: after seeking to 30.0, a report of 12.4 within
        // 2000 ms is ignored, while 30.1 is accepted and clears the pending target; after 2 s any
        // value is accepted.
        if (pendingPosition is { } pending &&
            Math.Abs(value - pending) > .25 &&
            Environment.TickCount64 - pendingSince < 2000) return;
        pendingPosition = null;
        position = value;
        Draw();
    }

    /// <summary>
    /// Stops loads without waiting; the generation bump makes running continuations discard their
    /// results.
    /// </summary>
    public void CancelWork()
    {
        CancelGesture();
        workSuspended = true;
        pendingPosition = null;
        frameGeneration++;
        frameCancellation?.Cancel();
        frameCancellation = null;
    }

    public async Task CancelWorkAsync()
    {
        CancelWork();
        // Waits on a snapshot, because each task's finally block removes it from the set; errors
        // of the loads are swallowed here.
        try { await Task.WhenAll(frameJobs.ToArray()); }
        catch (Exception) { }
    }

    /// <summary>
    /// async void reload of thumbnails and then the waveform for the current view, started by
    /// RefreshView, Retry and the wheel debounce.
    /// </summary>
    private async void LoadFrames()
    {
        if (workSuspended) return;
        // Each new load cancels the previous one and takes a new generation number.
        frameCancellation?.Cancel();
        var cancellation = new CancellationTokenSource();
        frameCancellation = cancellation;
        int generation = ++frameGeneration;
        Frames.Children.Clear();
        Frames.ColumnDefinitions.Clear();
        Waveform.Source = null;
        WaveStrip.Visibility = Visibility.Collapsed;
        RetryFramesButton.Visibility = Visibility.Collapsed;
        // Without a source, an existing ffmpeg file or a non-empty view, only the status text is
        // shown and timing controls still work.
        if (sourcePath is null || Ffmpeg is null || !File.Exists(Ffmpeg) || view.Length <= 0)
        {
            FrameStatus.Text = "Video support supplies thumbnail previews. Timing controls remain available.";
            frameCancellation = null;
            cancellation.Dispose();
            return;
        }
        FrameStatus.Text = "Loading local frame previews…";
        Task<IReadOnlyList<byte[]>?>? frameJob = null;
        try
        {
            var cacheRoot = Path.Combine(App.Paths.Root, "Cache", "Timeline");
            frameJob = TimelineFrames.CreateAsync(Ffmpeg, sourcePath, cacheRoot,
                view, cancellation.Token, sourceIdentity);
            frameJobs.Add(frameJob);
            var frames = await frameJob;
            // Results are dropped if a newer load started, this one was cancelled, or the file on
            // disk changed since LoadSource.
            if (generation != frameGeneration || cancellation.IsCancellationRequested ||
                sourceIdentity != Identity(sourcePath)) return;
            for (int i = 0; i < frames.Count; i++)
            {
                await using var stream = new MemoryStream(frames[i]);
                var image = new BitmapImage();
                await image.SetSourceAsync(stream.AsRandomAccessStream());
                // Checked again after every await, because a newer load may have cleared Frames
                // meanwhile.
                if (generation != frameGeneration || cancellation.IsCancellationRequested) return;
                Frames.ColumnDefinitions.Add(
                    new Microsoft.UI.Xaml.Controls.ColumnDefinition());
                var picture = new Microsoft.UI.Xaml.Controls.Image
                {
                    Source = image,
                    Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill,
                };
                Microsoft.UI.Xaml.Automation.AutomationProperties
                    .SetAccessibilityView(picture,
                    Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw);
                Microsoft.UI.Xaml.Controls.Grid.SetColumn(picture, i);
                Frames.Children.Add(picture);
            }
            FrameStatus.Text = "Drag the range edges to trim. Drag the strip to scrub. Ctrl+scroll zooms.";
            await LoadWaveformAsync(generation, cancellation);
        }
        catch (OperationCanceledException)
        {
            // A cancellation counts as failure only when it did not come from this load's own
            // source and the load is still current.
            if (!cancellation.IsCancellationRequested && generation == frameGeneration)
                FrameFailed();
        }
        catch (Exception)
        {
            if (generation == frameGeneration && !cancellation.IsCancellationRequested)
                FrameFailed();
        }
        finally
        {
            if (frameJob is not null) frameJobs.Remove(frameJob);
            // Clears the field only if it still holds this load's source, since a newer load may
            // have replaced it.
            if (ReferenceEquals(frameCancellation, cancellation)) frameCancellation = null;
            cancellation.Dispose();
        }
    }

    /// <summary>
    /// Runs after the thumbnails, with the same generation and token, so it is dropped along with
    /// them; failures and null bytes simply leave the waveform strip collapsed.
    /// </summary>
    private async Task LoadWaveformAsync(int generation,
        CancellationTokenSource cancellation)
    {
        if (sourcePath is null || Ffmpeg is null) return;
        Task<byte[]?>? waveformJob = null;
        try
        {
            var cacheRoot = Path.Combine(App.Paths.Root, "Cache", "Timeline");
            waveformJob = TimelineFrames.WaveformAsync(Ffmpeg, sourcePath, cacheRoot,
                view, cancellation.Token, sourceIdentity);
            frameJobs.Add(waveformJob);
            var bytes = await waveformJob;
            if (bytes is null || generation != frameGeneration || cancellation.IsCancellationRequested) return;
            await using var stream = new MemoryStream(bytes);
            var image = new BitmapImage();
            await image.SetSourceAsync(stream.AsRandomAccessStream());
            if (generation != frameGeneration || cancellation.IsCancellationRequested) return;
            Waveform.Source = image;
            WaveStrip.Visibility = Visibility.Visible;
            Draw();
        }
        catch (Exception) { }
        finally
        {
            if (waveformJob is not null) frameJobs.Remove(waveformJob);
        }
    }

    /// <summary>
    /// One-shot 300 ms timer; the wheel handler restarts it, so a burst of wheel steps causes a
    /// single reload.
    /// </summary>
    private Microsoft.UI.Dispatching.DispatcherQueueTimer CreateFrameDebounce()
    {
        var timer = DispatcherQueue.CreateTimer();
        timer.Interval = TimeSpan.FromMilliseconds(300);
        timer.IsRepeating = false;
        timer.Tick += (_, _) =>
        {
            if (!workSuspended) LoadFrames();
        };
        return timer;
    }

    private void FrameFailed()
    {
        FrameStatus.Text = "Frame previews are unavailable. You can still trim and export.";
        RetryFramesButton.Visibility = Visibility.Visible;
    }

    private void OnUndo(object sender, RoutedEventArgs args) => Undo();
    private void OnRedo(object sender, RoutedEventArgs args) => Redo();
    private void OnReset(object sender, RoutedEventArgs args) => ResetTrim();
    private void OnViewChanged(object sender, RoutedEventArgs args)
    {
        CancelGesture();
        // While zoomed, the button returns to the full video whatever its toggle state; otherwise
        // it switches focused mode.
        if (zoom is not null) { zoom = null; focused = false; ViewButton.IsChecked = false; }
        else focused = ViewButton.IsChecked == true;
        RefreshView(false);
    }
    private void OnRetryFrames(object sender, RoutedEventArgs args) => LoadFrames();

    /// <summary>
    /// Frames reload only if the computed window changed or forceFrames is set.
    /// </summary>
    private void RefreshView(bool forceFrames = false)
    {
        var next = zoom ?? Session.Window(focused);
        bool changed = view != next;
        view = next;
        ViewButton.Content = focused || zoom is not null ? "Full video" : "Trim view";
        Refresh();
        if (changed || forceFrames) LoadFrames();
    }

    private void Refresh()
    {
        // Returns early when named parts or grips don't exist yet, for calls made during
        // construction.
        if (Summary is null || startHandle is null) return;
        Summary.Text = Session.Duration <= 0 ? "Load a video to choose a range"
            : $"Start {Time(Session.Range.Start)}   End {Time(Session.Range.End)}"
            + $"   · {Session.Range.Length:0.###} sec"
            + (Session.IsDirty ? " · Unsaved trim" : "");
        // && binds before ||: focus moves off Undo or Redo when that button is about to be
        // disabled while focused.
        if (!Session.CanUndo && UndoButton.FocusState != FocusState.Unfocused ||
            !Session.CanRedo && RedoButton.FocusState != FocusState.Unfocused)
            ViewButton.Focus(FocusState.Programmatic);
        // invalidInput keeps Undo and Reset usable even with no history, so the rejected state can
        // be cleared.
        UndoButton.IsEnabled = EditingEnabled && (Session.CanUndo || invalidInput);
        RedoButton.IsEnabled = EditingEnabled && Session.CanRedo;
        ResetButton.IsEnabled = EditingEnabled && (Session.CanReset || invalidInput) && Session.CanEdit;
        startHandle.IsEnabled = endHandle.IsEnabled = EditingEnabled && PlaybackReady && Session.CanEdit;
        startHandle.Visibility = endHandle.Visibility = SelectionOutline.Visibility =
            (EditingEnabled && Session.CanEdit) ? Visibility.Visible : Visibility.Collapsed;
        Draw();
    }

    public void RefreshAvailability() => Refresh();

    private void OnStripSizeChanged(object sender, SizeChangedEventArgs args)
    {
        // A changed width changes the pixel-to-time mapping, so any drag in progress is cancelled
        // rather than continued on a stale offset.
        if (args.NewSize.Width <= 0) return;
        if (Session.InGesture || scrubbing) CancelGesture();
        Draw();
    }

    /// <summary>
    /// Cheap layout runs on every call; the ruler labels are rebuilt only when the view or the
    /// width changes.
    /// </summary>
    private void Draw()
    {
        double width = Strip?.ActualWidth ?? 0;
        double At(double time) => TrimTimelineMath.PositionAt(time, width, view);
        if (width <= 0 || view.Length <= 0 || startHandle is null) return;
        double start = At(Session.Range.Start), end = At(Session.Range.End);
        BeforeShade.Width = start; BeforeShade.Height = 96;
        Microsoft.UI.Xaml.Controls.Canvas.SetLeft(AfterShade, end);
        AfterShade.Width = Math.Max(0, width - end); AfterShade.Height = 96;
        Microsoft.UI.Xaml.Controls.Canvas.SetLeft(SelectionOutline, start);
        Microsoft.UI.Xaml.Controls.Canvas.SetTop(SelectionOutline, 4);
        SelectionOutline.Width = Math.Max(1, end - start);
        // The 26 px grip is centered on its edge and kept inside the strip: at width 400 an edge
        // at 5 px gives 0, and one at 398 px gives 374.
        Microsoft.UI.Xaml.Controls.Canvas.SetLeft(startHandle, Math.Clamp(start - 13, 0, Math.Max(0, width - 26)));
        Microsoft.UI.Xaml.Controls.Canvas.SetLeft(endHandle, Math.Clamp(end - 13, 0, Math.Max(0, width - 26)));
        Microsoft.UI.Xaml.Controls.Canvas.SetLeft(Playhead, At(position));
        WaveBefore.Width = start;
        Microsoft.UI.Xaml.Controls.Canvas.SetLeft(WaveAfter, end);
        WaveAfter.Width = Math.Max(0, width - end);
        Microsoft.UI.Xaml.Controls.Canvas.SetLeft(WavePlayhead, At(position));
        RulerPlayhead.Margin = new Thickness(Math.Clamp(At(position) - 4, 0,
            Math.Max(0, width - 8)), 0, 0, 0);
        // Width changes below half a pixel don't rebuild the ruler.
        if (drawnView == view && Math.Abs(drawnWidth - width) < .5) return;
        drawnView = view; drawnWidth = width;
        RulerLabels.Children.Clear(); RulerLabels.ColumnDefinitions.Clear();
        // Five labels at quarters of the view across four columns; the last is right-aligned in
        // column 3, so a view from 0 to 100 shows 0, 25, 50, 75 and 100 s.
        for (int i = 0; i < 4; i++) RulerLabels.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition());
        for (int i = 0; i < 5; i++)
        {
            var label = new TextBlock { Text = Time(view.Start + view.Length * i / 4), FontSize = 11, HorizontalAlignment =
                i == 4 ? Microsoft.UI.Xaml.HorizontalAlignment.Right : Microsoft.UI.Xaml.HorizontalAlignment.Left };
            Microsoft.UI.Xaml.Controls.Grid.SetColumn(label, Math.Min(i, 3));
            RulerLabels.Children.Add(label);
        }
    }

    /// <summary>
    /// A press only arms the gesture; OnStripMoved turns it into a scrub, or OnStripReleased turns
    /// it into a click-seek.
    /// </summary>
    private void OnStripPressed(object sender, PointerRoutedEventArgs args)
    {
        if (!PlaybackReady || !IsEnabled || boundary is not null || pointerId is not null ||
            !args.GetCurrentPoint(Strip).Properties.IsLeftButtonPressed) return;
        ((UIElement)sender).CancelDirectManipulations();
        // Puts keyboard focus inside the control, so Escape and Ctrl+Z/Y reach OnTimelineKeyDown.
        ViewButton.Focus(FocusState.Pointer);
        pointerId = args.Pointer.PointerId;
        pointerDown = true;
        pressX = args.GetCurrentPoint(Strip).Position.X;
        initialPosition = position;
        Strip.CapturePointer(args.Pointer);
        args.Handled = true;
    }

    private void OnStripMoved(object sender, PointerRoutedEventArgs args)
    {
        if (pointerId != args.Pointer.PointerId) return;
        double x = args.GetCurrentPoint(Strip).Position.X;
        if (boundary is not null)
        {
            double edge = x - grabOffset;
            double playhead = TrimTimelineMath.PositionAt(initialPosition,
                Strip.ActualWidth, view);
            // Snaps to the starting playhead when it is in view and the edge is within 8 px: with
            // the playhead at 240 px, an edge at 245 px sets exactly the playhead time.
            UpdateBoundary(Math.Abs(edge - playhead) <= SnapDistance &&
                initialPosition >= view.Start && initialPosition <= view.End
                ? initialPosition
                : TrimTimelineMath.TimeAt(edge, Strip.ActualWidth, view));
            args.Handled = true;
            return;
        }
        if (!pointerDown) return;
        // Moves under 3 px stay a click, which seeks once on release.
        if (!scrubbing && Math.Abs(x - pressX) >= 3)
        {
            scrubbing = true;
            GestureStarted?.Invoke();
        }
        if (scrubbing)
        {
            RequestSeek(TrimTimelineMath.TimeAt(x, Strip.ActualWidth, view));
            Draw();
        }
    }

    private void OnStripReleased(object sender, PointerRoutedEventArgs args)
    {
        if (pointerId != args.Pointer.PointerId) return;
        // A plain click seeks on release.
        if (pointerDown && !scrubbing && boundary is null)
            RequestSeek(TrimTimelineMath.TimeAt(
                args.GetCurrentPoint(Strip).Position.X, Strip.ActualWidth, view));
        CommitGesture();
        args.Handled = true;
    }

    private void OnTimelineKeyDown(object sender, KeyRoutedEventArgs args)
    {
        // Escape is handled only during a gesture or scrub; otherwise it falls through and,
        // lacking Ctrl, returns.
        if (args.Key == VirtualKey.Escape && (Session.InGesture || scrubbing))
        {
            CancelGesture();
            args.Handled = true;
            return;
        }
        if (!InputKeyboardSource.GetKeyStateForCurrentThread(
            VirtualKey.Control).HasFlag(CoreVirtualKeyStates.Down)) return;
        if (args.Key == VirtualKey.Z) { Undo(); args.Handled = true; }
        if (args.Key == VirtualKey.Y) { Redo(); args.Handled = true; }
    }

    private void OnStripWheel(object sender, PointerRoutedEventArgs args)
    {
        double width = Strip.ActualWidth;
        if (Session.Duration <= 0 || width <= 0 || view.Length <= 0 ||
            Session.InGesture || scrubbing || !IsEnabled) return;
        var point = args.GetCurrentPoint(Strip);
        int delta = point.Properties.MouseWheelDelta;
        if (delta == 0) return;
        var modifiers = args.KeyModifiers;
        TrimRange next;
        if (modifiers.HasFlag(VirtualKeyModifiers.Control))
        {
            var pointer = point.Position;
            double focus = TrimTimelineMath.TimeAt(pointer.X, width, view);
            // Ctrl zooms by 0.75 (wheel up) or 1/0.75, between min(duration, 1) and the duration,
            // keeping the time under the cursor fixed: view 0 to 100 in a 200 s clip, cursor at 40
            // s, wheel up gives size 75 and start 40 - 0.4*75 = 10, so the new view is 10 to 85.
            double size = Math.Clamp(view.Length *
                (delta > 0 ? .75 : 1 / .75),
                Math.Min(Session.Duration, 1), Session.Duration);
            double proportion = (focus - view.Start) / view.Length;
            double start = Math.Clamp(focus - proportion * size, 0,
                Math.Max(0, Session.Duration - size));
            next = new TrimRange(start, start + size);
        }
        else if (modifiers.HasFlag(VirtualKeyModifiers.Shift) &&
                 view.Length < Session.Duration - .001)
        {
            // Shift pans by 15% of the view, only while zoomed: from 10 to 85, wheel down moves
            // the start to 21.25.
            double moved = Math.Clamp(view.Start + (delta > 0 ? -1 : 1) *
                view.Length * .15, 0, Session.Duration - view.Length);
            next = new TrimRange(moved, moved + view.Length);
        }
        else return;
        args.Handled = true;
        if (next == view) return;
        // A window covering the whole duration drops the zoom and leaves focused mode.
        zoom = next.Length < Session.Duration - .001 ? next : null;
        if (zoom is null) { focused = false; ViewButton.IsChecked = false; }
        // The view is set directly here, and the frame reload is debounced instead of started by
        // RefreshView.
        view = zoom ?? Session.Window(focused);
        ViewButton.Content = focused || zoom is not null ? "Full video" : "Trim view";
        Refresh();
        frameDebounce ??= CreateFrameDebounce();
        frameDebounce.Stop();
        frameDebounce.Start();
    }

    /// <summary>
    /// Records the target as pending, so UpdatePosition ignores playback reports from before the
    /// seek.
    /// </summary>
    private void RequestSeek(double target)
    {
        position = target;
        pendingPosition = target;
        pendingSince = Environment.TickCount64;
        SeekRequested?.Invoke(target);
    }

    private void Changed()
    {
        invalidInput = false;
        // View follows the range after undo, redo or reset when in trim view.
        if (FollowsRange && view != Session.Window(true)) RefreshView();
        else Refresh();
        RangeChanged?.Invoke();
    }

    /// <summary>
    /// Full path, size and last-write ticks; returns null if reading them throws IOException.
    /// </summary>
    private static string? Identity(string path)
    {
        try
        {
            var info = new FileInfo(path);
            return info.FullName + "|" + info.Length + "|" + info.LastWriteTimeUtc.Ticks;
        }
        catch (IOException) { return null; }
    }

    private static string Time(double seconds)
    {
        var span = TimeSpan.FromSeconds(Math.Max(0,
            double.IsFinite(seconds) ? seconds : 0));
        // Hours appear only from 3600 s: 3725.5 gives 1:02:05.500, 65.25 gives 01:05.250, and
        // negative or non-finite values show as zero.
        return span.ToString(seconds >= 3600 ? @"h\:mm\:ss\.fff" : @"mm\:ss\.fff");
    }
}
