/*
 * Hosts the capture-setup control and the live-session view, and shows either an overview with
 * recent clips or the session view depending on whether capture is live. Each entry button first
 * reports a workflow choice to the window's tutorial, then starts capture or opens the setup
 * expander. The capture control's StatusChanged event keeps the entry button's label, enabled
 * state and status text in step. RefreshStatus is the public refresh point; it rebinds the
 * recent-clip list only when a signature of the first three clips changes. Size handlers keep
 * content inside the viewport and stack the two cards on narrow widths.
 */
using EvriTor.Core.Clips;
using EvriTor.Core.Onboarding;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;

#pragma warning disable CA1822

namespace EvriTor.App.Views;

#pragma warning disable IDE0060
public sealed partial class HomePage : Page
{
    private readonly MainWindow window;
    /// <summary>
    /// Signature of the recent clips last bound; null at start, so the first non-live refresh
    /// always binds the list.
    /// </summary>
    private string? recentSignature;

    internal CaptureControls CaptureControls { get; }
    internal LiveSessionView SessionView { get; }
    internal ContentDialog RestartDialog => CaptureControls.RestartDialog;

    public HomePage(MainWindow window)
    {
        this.window = window;
        InitializeComponent();
        CaptureControls = new CaptureControls(window, settingsMode: false, entryMode: true);
        // Subscribed before InitializeAsync runs on Loaded, so status changes made during
        // initialization already reach the entry button.
        CaptureControls.StatusChanged += UpdateCaptureEntry;
        CaptureHost.Content = CaptureControls;
        Loaded += async (_, _) =>
        {
            // The release notice is claimed only when no capture is live, because the &&
            // short-circuits before ClaimReleaseNotice is called.
            if (!window.Capture.IsLive && App.ClaimReleaseNotice())
            {
                WhatsNewBar.IsOpen = true;
            }
            await CaptureControls.InitializeAsync();
        };
        SessionView = new LiveSessionView(window);
        SessionHost.Content = SessionView;
        // Sets the initial overview/session visibility and recent clips before the page loads.
        RefreshStatus();
    }

    private void UpdateCaptureEntry()
    {
        // During the tutorial's setup steps the label is replaced, matching OnCaptureEntry, which
        // then opens setup instead of starting capture.
        CaptureEntryButton.Content = ReviewingTutorialSetup ? "Set up capture" : CaptureControls.EntryLabel;
        CaptureEntryButton.IsEnabled = CaptureControls.EntryIsEnabled;
        CaptureEntryStatus.Text = CaptureControls.EntryStatus;
    }

    private bool ReviewingTutorialSetup =>
        window.Tutorial.IsActive && window.Tutorial.Step is TutorialStep.ChooseWorkflow or TutorialStep.UseRecording or TutorialStep.ConnectCapture;

    private async void OnCaptureEntry(object sender, RoutedEventArgs args)
    {
        // Read before TutorialWorkflowChosen, which may move the tutorial to another step and so
        // change ReviewingTutorialSetup.
        var reviewing = ReviewingTutorialSetup;
        // Recording the current capture means choosing the live path, which
        // ends "which would you like to try?" like any other live start.
        window.TutorialWorkflowChosen(TutorialWorkflow.LiveCapture);
        if (reviewing)
        {
            ShowCaptureSetup();
            return;
        }
        if (CaptureControls.ReadyToStart)
        {
            await CaptureControls.StartCaptureAsync(false);
            if (window.Capture.IsLive)
            {
                return;
            }
            // A failed start leaves the setup open with its error; only show
            // it here if it genuinely collapsed away.
            if (CaptureControls.ReadyToStart)
            {
                return;
            }
        }
        // Reached when capture was not ready to start, or after a failed start that left
        // ReadyToStart false.
        ShowCaptureSetup();
    }

    private void OnCaptureOptions(object sender, RoutedEventArgs args)
    {
        window.TutorialWorkflowChosen(TutorialWorkflow.LiveCapture);
        ShowCaptureSetup();
    }

    /// <summary>
    /// Collapsing the expander hides the whole setup section; ShowCaptureSetup makes it visible
    /// again.
    /// </summary>
    private void OnCaptureSetupCollapsed(Expander sender, ExpanderCollapsedEventArgs args) =>
        CaptureSetup.Visibility = Visibility.Collapsed;

    internal void ShowCaptureSetup()
    {
        CaptureSetup.Visibility = Visibility.Visible;
        CaptureSetup.IsExpanded = true;
        // Forces layout so the newly visible expander has a measured size before it is scrolled
        // into view.
        CaptureSetup.UpdateLayout();
        CaptureSetup.StartBringIntoView(new BringIntoViewOptions { AnimationDesired = false });
        CaptureControls.FocusSetupAction();
        window.RefreshTutorial();
    }

    public void RefreshStatus()
    {
        CaptureControls.RefreshStatus();
        // The overview and the session host are never visible together.
        Overview.Visibility = window.Capture.IsLive ? Visibility.Collapsed : Visibility.Visible;
        SessionHost.Visibility = window.Capture.IsLive ? Visibility.Visible : Visibility.Collapsed;
        SessionView.Refresh();
        if (!window.Capture.IsLive)
        {
            var recent = window.Clips.List().Take(3).ToArray();
            // Each clip contributes Id, Status and Detail, so a status change on any of the three
            // clips changes the signature and rebinds; unchanged refreshes leave the list alone.
            // While live the list is not touched.
            var signature = string.Join("|", recent.Select(clip => clip.Id + clip.Status + clip.Detail));
            if (signature != recentSignature)
            {
                recentSignature = signature;
                RecentClips.ItemsSource = recent;
                RecentClips.Visibility = recent.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
                RecentEmptyState.Visibility = recent.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            }
        }
    }

    private void OnHomeSizeChanged(object sender, SizeChangedEventArgs args)
    {
        // Hold the grid at viewport width while HomeContent's centered
        // maximum makes the ScrollViewer wider than this page; a shrink that
        // beats the viewer's resize notification must not clip resting cards.
        HomeViewport.Width = args.NewSize.Width;
        // With a MaxWidth of 1200, a 900-wide page gives content 900 and a 1500-wide page gives
        // 1200.
        HomeContent.Width = Math.Min(HomeContent.MaxWidth, args.NewSize.Width);
    }

    private void OnCardsSizeChanged(object sender, SizeChangedEventArgs args)
    {
        // Below 760 the right column collapses to zero and the highlights card moves under the
        // first card (column 0, row 1).
        var stacked = args.NewSize.Width < 760;
        RightColumn.Width = stacked ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
        Cards.ColumnSpacing = stacked ? 0 : 20;
        Grid.SetColumn(HighlightsCard, stacked ? 0 : 1);
        Grid.SetRow(HighlightsCard, stacked ? 1 : 0);
    }

    private async void OnRecordings(object sender, RoutedEventArgs args)
    {
        window.TutorialWorkflowChosen(TutorialWorkflow.Recording);
        await window.ChooseRecordingAsync();
    }

    private void OnOpenLibrary(object sender, RoutedEventArgs args) => window.OpenLibrary();

    private void OnRecentClip(object sender, ItemClickEventArgs args)
    {
        if (args.ClickedItem is not ClipRecord clip)
        {
            return;
        }
        // Opens the library before selecting so the selection applies to the library view.
        window.OpenLibrary();
        window.SelectLibraryClip(clip.Id);
    }
}
#pragma warning restore IDE0060
#pragma warning restore CA1822
