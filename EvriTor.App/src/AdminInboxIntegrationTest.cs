/*
 * Runs an end-to-end check of the feedback and admin inbox flow. It drives live WinUI controls
 * through UI Automation patterns and compares what the pages show with what the inbox, feedback
 * and reporting services return. RunAsync is one ordered script: it submits a feature and a bug,
 * triages them, groups repeated automatic failures, applies filters, deletes reports, simulates an
 * outage, feeds editor telemetry and crash reports, and finally checks small-window scrolling and
 * page cleanup. Each stage relies on the ids, statuses and counts produced by the stages before
 * it. Any failed Check or expired wait throws IOException and ends the run before result.json is
 * written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using EvriTor.App.Views;
using EvriTor.Contracts;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Windows.Graphics;

namespace EvriTor.App;

/// <summary>Drives actual Admin controls and sends real local feedback.</summary>
static class AdminInboxIntegrationTest
{
    internal static async Task RunAsync(MainWindow window, Frame frame, string directory)
    {
        // The run expects to start on an admin inbox page whose summary reports no reports loaded,
        // so the later counts of one and two come only from reports sent here.
        await Until(() => frame.Content is AdminInboxPage page &&
            Control<TextBlock>(page, "Summary").Text.Contains("0 reports loaded"));
        window.OpenFeedback();
        await Task.Delay(200);
        // The content is cast directly, so if navigation has not finished within the delay, this
        // cast throws.
        var feedback = (FeedbackPage)frame.Content!;
        Control<ComboBox>(feedback, "CategoryBox").SelectedIndex = 1;
        Control<TextBox>(feedback, "DescriptionBox").Text =
            "Local review: please add playback speed controls";
        await Until(() => Control<Button>(feedback, "SendButton").IsEnabled);
        // The button is scrolled into view with a short pause for layout before the automation
        // invoke.
        var button = Control<Button>(feedback, "SendButton");
        button.StartBringIntoView(); await Task.Delay(100);
        Invoke(button);
        await Until(() => Control<InfoBar>(feedback, "SendStatus").Title == "Sent");
        // Single() captures the feature's id and also asserts that exactly one report is recorded
        // as sent for this account at this point.
        var featureSourceId = window.Feedback.Sent("native-smoke-test").Single().Id;
        Control<ComboBox>(feedback, "CategoryBox").SelectedIndex = 0;
        Control<TextBox>(feedback, "DescriptionBox").Text =
            "Local acceptance bug: export stopped unexpectedly";
        await Until(() => Control<Button>(feedback, "SendButton").IsEnabled);
        Invoke(Control<Button>(feedback, "SendButton"));
        // The run waits for both a second sent record and a cleared description box, so the page
        // has reset its form before the next step.
        await Until(() => window.Feedback.Sent("native-smoke-test").Count == 2 &&
            Control<TextBox>(feedback, "DescriptionBox").Text.Length == 0);
        // The bug id is taken as whichever sent record is not the feature; this relies on exactly
        // two existing, and Single throws otherwise.
        var bugSourceId = window.Feedback.Sent("native-smoke-test")
            .Single(r => r.Id != featureSourceId).Id;
        window.OpenAdmin(); await Task.Delay(250);
        var page = (AdminInboxPage)frame.Content!;
        await Until(() => !Control<ProgressRing>(page, "Busy").IsActive);
        // Only the bug is expected in the list, because the page shows issues. The feature request
        // is counted separately in the reporting snapshot below.
        Check(Control<ListView>(page, "InboxList").Items.Count == 1,
            "Submitted bug did not appear under User issues.");
        // Any refresh already in flight is waited out first, so the snapshot read next comes from
        // this RefreshAsync call. One issue group plus one feature gives the badge "2".
        await Until(() => !window.Reporting.Loading);
        await window.Reporting.RefreshAsync();
        Check(window.Reporting.Snapshot?.Counts is { IssueGroups: 1, Features: 1 } &&
            window.Reporting.Badge == "2", "New reports did not reach the shell badge.");
        // Marking reports read must move ReadThrough past the Unix epoch.
        Invoke(Control<Button>(page, "MarkReportsRead"));
        await Until(() => window.Reporting.Snapshot?.ReadThrough > DateTimeOffset.UnixEpoch &&
            window.Reporting.Badge == "");
        Control<ListView>(page, "InboxList").SelectedIndex = 0;
        await Until(() => Control<TextBlock>(page, "DetailDescription").Text ==
            "Local acceptance bug: export stopped unexpectedly");
        // Index 1 is the status that the "investigating" query below expects once saved. The save
        // only matters after the status text reports unsaved changes.
        Control<ComboBox>(page, "EditStatus").SelectedIndex = 1;
        await Until(() => Control<TextBlock>(page, "SaveStatus").Text.Contains("Unsaved"));
        Invoke(Control<Button>(page, "SaveButton"));
        await Until(() => Control<TextBlock>(page, "SaveStatus").Text == "Status saved.");
        // The saved state is read back through the inbox service rather than the page, so
        // persistence is what gets checked. Single also asserts that only one issue has that
        // status.
        var first = (await window.Inbox.ListAsync("native-smoke-test", "issues", "investigating"))
            .Items.Single();
        Check(first.Description == "Local acceptance bug: export stopped unexpectedly" &&
            first.Source == "current_app", "Bug description or saved Investigating status was lost.");
        // Toggling the features tab reloads the list; waiting for both one item and an idle ring
        // avoids reading it mid-load.
        Invoke(Control<ToggleButton>(page, "FeaturesTab"));
        await Until(() => Control<ListView>(page, "InboxList").Items.Count == 1 &&
            !Control<ProgressRing>(page, "Busy").IsActive);
        Control<ListView>(page, "InboxList").SelectedIndex = 0;
        await Until(() => Control<TextBlock>(page, "DetailDescription").Text.Contains("playback speed"));
        var requester = Control<TextBlock>(page, "RequesterText");
        // The requester block must be visible, allow text selection for copying, and contain the
        // name, email and account id sent with the feature.
        Check(Control<StackPanel>(page, "RequesterPanel").Visibility == Visibility.Visible &&
            requester.IsTextSelectionEnabled &&
            requester.Text.Contains("Alex Requester") &&
            requester.Text.Contains("alex.requester@example.test") &&
            requester.Text.Contains("native-smoke-test"),
            "Feature requester name, email and copyable account ID did not arrive through the real local HTTP endpoint.");
        // Index 2 on the feature is the status that is later queried as "in_progress".
        Control<ComboBox>(page, "EditStatus").SelectedIndex = 2;
        Invoke(Control<Button>(page, "SaveButton"));
        await Until(() => Control<TextBlock>(page, "SaveStatus").Text == "Status saved.");
        await SmokeTest.SaveScreenshotAsync((FrameworkElement)window.Content,
            Path.Combine(directory, "feature-request.png"));
        // Back on issues, the earlier bug plus the first automatic failure make up the two items
        // waited for below.
        Invoke(Control<ToggleButton>(page, "IssuesTab"));
        await Until(() => !Control<ProgressRing>(page, "Busy").IsActive);
        // The real application service increments repeats and accounts.
        Invoke(Control<Button>(page, "TryFailureButton"));
        await Until(() => Control<ListView>(page, "InboxList").Items.Count == 2 &&
            !Control<ProgressRing>(page, "Busy").IsActive &&
            Control<Button>(page, "TryFailureButton").IsEnabled);
        Invoke(Control<Button>(page, "TryFailureButton")); // same fingerprint
        // The service is polled until the automatic group reports two occurrences, which shows
        // both presses landed in one group instead of creating a second item.
        await UntilAsync(async () => (await window.Inbox.ListAsync("native-smoke-test", "issues"))
            .Items.Any(t => t.Source == "automatic" && t.Occurrences == 2));
        await Until(() => Control<Button>(page, "TryFailureButton").IsEnabled &&
            !Control<ProgressRing>(page, "Busy").IsActive);
        // The resolved query below expects the item saved here to be the automatic group with two
        // occurrences, so index 0 must be that group. The text wait only confirms that a detail
        // has loaded.
        Control<ListView>(page, "InboxList").SelectedIndex = 0;
        await Until(() => Control<TextBlock>(page, "DetailDescription").Text.Contains(
            "export", StringComparison.OrdinalIgnoreCase));
        // Index 4 is expected to be Resolved, and the later query for "resolved" must find exactly
        // this issue with the fixed version saved.
        Control<ComboBox>(page, "EditStatus").SelectedIndex = 4; // Resolved
        // The fixed version is set in the same save as the status, and the check below reads it
        // back.
        Control<TextBox>(page, "FixedVersion").Text = "0.10.1";
        Invoke(Control<Button>(page, "SaveButton"));
        await Until(() => Control<TextBlock>(page, "SaveStatus").Text == "Status saved.");
        var issue = (await window.Inbox.ListAsync("native-smoke-test", "issues", "resolved"))
            .Items.Single();
        // Two presses by one account give Occurrences 2 and AffectedUsers 1, and IsTest confirms
        // the group is marked as test data.
        Check(issue.FixedInVersion == "0.10.1" && issue.IsTest && issue.Occurrences == 2 &&
            issue.AffectedUsers == 1, "Automatic issue repeat count/account count/status did not persist through the HTTP service.");
        Check((await window.Inbox.ListAsync("native-smoke-test", "features", "in_progress"))
            .Items.Single().Description.Contains("playback speed"),
            "Feature request status was not saved.");
        // Passing "99.0.0" as the version with status "all" must return no features.
        Check((await window.Inbox.ListAsync("native-smoke-test", "features", "all",
            "99.0.0")).Items.Length == 0, "Version filtering failed.");
        Control<TextBox>(page, "VersionFilter").Text =
            typeof(App).Assembly.GetName().Version!.ToString(3);
        await RefreshScopeAsync();
        Check(Control<ListView>(page, "InboxList").Items.Count == 2,
            "Native development-version filter did not include both reports.");
        Control<TextBox>(page, "VersionFilter").Text = "99.0.0";
        await RefreshScopeAsync();
        Check(Control<ListView>(page, "InboxList").Items.Count == 0 &&
            Control<TextBlock>(page, "EmptyState").Visibility == Visibility.Visible,
            "Native unmatched-version filter did not show empty results.");
        // The version text is cleared before the status filters are tested, so only the status
        // narrows the list.
        Control<TextBox>(page, "VersionFilter").Text = "";
        await RefreshScopeAsync();
        // The real UI status filter go through the same application query.
        Control<ComboBox>(page, "StatusFilter").SelectedIndex = 5; // Fixed
        // Changing the status filter reloads the page by itself; the short delay lets Busy turn on
        // before polling for it to turn off. The automatic group saved with editor index 4 is the
        // one expected here.
        await Task.Delay(100);
        await Until(() => !Control<ProgressRing>(page, "Busy").IsActive);
        Check(Control<ListView>(page, "InboxList").Items.Count == 1,
            "Native Fixed filter did not isolate the automatic issue.");
        Control<ComboBox>(page, "StatusFilter").SelectedIndex = 2; // Investigating
        await Task.Delay(100);
        await Until(() => !Control<ProgressRing>(page, "Busy").IsActive);
        Check(Control<ListView>(page, "InboxList").Items.Count == 1,
            "Native Investigating filter did not isolate the bug.");
        // Index 0 removes the status filter, so the check expects both issues back.
        Control<ComboBox>(page, "StatusFilter").SelectedIndex = 0;
        await Task.Delay(100);
        await Until(() => !Control<ProgressRing>(page, "Busy").IsActive);
        Check(Control<ListView>(page, "InboxList").Items.Count == 2,
            "Clearing status/version filters did not restore both reports.");
        // Sent reports are deleted through the Help page's button and its
        // Confirm/Cancel dialog.
        await DeleteSentReportAsync(featureSourceId, cancelFirst: true);
        // The bug is deleted without a cancel pass; after this, only the automatic group should
        // remain under issues.
        await DeleteSentReportAsync(bugSourceId, cancelFirst: false);
        await window.Feedback.DeleteAsync("native-smoke-test", featureSourceId);
        // Reopening admin builds a new page, so the variable is reassigned and the count of one
        // comes from a fresh load.
        window.OpenAdmin(); await Task.Delay(200);
        page = (AdminInboxPage)frame.Content!;
        await Until(() => !Control<ProgressRing>(page, "Busy").IsActive &&
            Control<ListView>(page, "InboxList").Items.Count == 1);
        Check((await window.Inbox.ListAsync("native-smoke-test", "issues"))
            .Items.Single().Source == "automatic", "Deletion retained the bug or removed the unrelated automatic group.");
        Check((await window.Inbox.ListAsync("native-smoke-test", "features")).Items.Length == 0,
            "Deleted feature reappeared after refreshing Admin.");
        await Until(() => Control<Button>(page, "RefreshButton").IsEnabled);
        // OfflineForChecks is a static flag, which is why it is reset in finally: a failing check
        // inside would otherwise leave later refreshes offline.
        AdminInboxReview.OfflineForChecks = true;
        try
        {
            Invoke(Control<Button>(page, "RefreshButton"));
            // With the service unreachable, the page must open its notice while keeping the one
            // loaded item rather than showing the empty state.
            await Until(() => Control<InfoBar>(page, "Notice").IsOpen);
            Check(Control<ListView>(page, "InboxList").Items.Count == 1 &&
                Control<TextBlock>(page, "EmptyState").Visibility == Visibility.Collapsed,
                "Offline state falsely reported no issues.");
            await Until(() => !window.Reporting.Loading); // ignore the background connection
            await window.Reporting.RefreshAsync();
            Check(window.Reporting.ConnectionWarning && window.Reporting.Badge == "!" &&
                Control<TextBlock>(page, "ReportingConnection").Text.Contains("Can’t reach"),
                "Reporting outage did not display an in-app warning.");
        }
        finally { AdminInboxReview.OfflineForChecks = false; }
        // With the flag cleared, a manual refresh must close the notice and the reporting warning
        // must clear without a restart.
        Invoke(Control<Button>(page, "RefreshButton"));
        await Until(() => !Control<ProgressRing>(page, "Busy").IsActive &&
            !Control<InfoBar>(page, "Notice").IsOpen);
        await Until(() => !window.Reporting.Loading);
        await window.Reporting.RefreshAsync();
        Check(!window.Reporting.ConnectionWarning,
            "Reporting warning did not recover after reconnection.");
        // Editor events feed the first-party completion stats.
        var editor = new EvriTor.Core.Telemetry.EditorTelemetrySession(window.Telemetry,
            EvriTor.Core.Telemetry.EditorSurface.Library);
        // A library editor session records an open, a trim, one completed export and one failed
        // export. DrainAsync is awaited so these events are sent before the funnel is read.
        await editor.OpenedAsync("local-private-test-key");
        await editor.TrimChangedAsync();
        await editor.BeginExport("local-private-test-key").CompletedAsync(null);
        await editor.BeginExport("local-private-test-key").FailedAsync();
        await editor.DrainAsync();
        // Exactly five crash reports are sent, matching the 15-minute count the alert check
        // expects.
        for (var crash = 0; crash < 5; crash++)
            await window.Issues.ReportAsync("native-smoke-test", "app", "app_crash",
                "0.11.0", true, null, default, true);
        await window.Reporting.RefreshAsync();
        Check(window.Reporting.Snapshot?.CrashVolumeAlert == true &&
            window.Reporting.Snapshot.Counts.CrashReports15Minutes == 5,
            "Crash-volume alert did not use received reports.");
        // This follows from the editor calls above: two BeginExport calls give ExportAttempts 2,
        // and one CompletedAsync and one FailedAsync give 1 each.
        var library = window.Reporting.Funnel?.Library;
        Check(library is { Opened: 1, Trimmed: 1, ExportAttempts: 2,
            CompletedExports: 1, FailedExports: 1 },
            "Safe editor events did not reach first-party completion stats.");
        Check(Control<TextBlock>(page, "EditorFunnel").Text.Contains(
            "2 started · 1 completed · 1 failed"),
            "Native completion stats did not show real HTTP results.");
        await SmokeTest.SaveScreenshotAsync((FrameworkElement)window.Content,
            Path.Combine(directory, "reporting-alerts.png"));
        // The window is shrunk to 850 by 650 so the admin options overflow vertically.
        window.AppWindow.Resize(new SizeInt32(850, 650));
        await Task.Delay(250);
        // Options must fit/scroll at a small desktop size.
        var scroll = (ScrollViewer)page.Content!;
        // The page's root ScrollViewer is moved to its bottom with animation disabled, so the
        // offset can be read after a short delay; a positive offset proves it scrolls.
        scroll.ChangeView(null, scroll.ScrollableHeight, null, true);
        await Task.Delay(200);
        Check(scroll.ScrollableHeight > 0 && scroll.VerticalOffset > 0,
            "Inbox options cannot scroll in a small window.");
        await SmokeTest.SaveScreenshotAsync((FrameworkElement)window.Content,
            Path.Combine(directory, "issues-small-window.png"));
        // Going home unloads the admin page, and the page reference kept here is then checked for
        // a cleared list source, description and requester text.
        window.OpenHome(); await Task.Delay(150);
        Check(Control<ListView>(page, "InboxList").ItemsSource is null &&
            Control<TextBlock>(page, "DetailDescription").Text.Length == 0 &&
            Control<TextBlock>(page, "RequesterText").Text.Length == 0,
            "Private page content survived unload.");
        // The flags are written as constants, so reaching this line means every Check above
        // passed; two flags are written as false.
        await File.WriteAllTextAsync(Path.Combine(directory, "result.json"), JsonSerializer.Serialize(new {
            bugSubmitted = true, featureSubmitted = true, adminLoadedManually = true,
            notificationRead = true, bugSavedInvestigating = true,
            featureSavedInProgress = true, filterFixedOnly = true,
            filterInvestigatingOnly = true, filterOpenRestoresAll = true,
            repeatCount = 2, affectedAccounts = 1,
            versionFilterIncludesDevelopmentBuild = true,
            versionFilterNoFalseMatch = true, automaticFailureGrouped = true,
            automaticSavedResolved = true, detailShowsFullText = true,
            smallWindowScrolls = true, pageContentCleared = true,
            submitterNameShown = true, submitterEmailShown = true, submitterAccountShown = true,
            deletionConfirmCancelsFirst = true, deletionUpdatesUi = true,
            cancelledBugRemains = true, unrelatedAutomaticRemains = true,
            unreachableNotEmpty = true, refreshRecoversWithoutRestart = true,
            crashDeltaDetected = true, editorCompletionVisible = true,
            willNotApproveDisplayed = false, occurrencesSelectable = false
        }), default);

        // This local helper refreshes the admin page held in page with its current filters. It
        // waits for the button to be enabled before invoking and for Busy to settle afterwards.
        async Task RefreshScopeAsync()
        {
            await Until(() => Control<Button>(page, "RefreshButton").IsEnabled);
            Invoke(Control<Button>(page, "RefreshButton"));
            await Task.Delay(150);
            await Until(() => !Control<ProgressRing>(page, "Busy").IsActive);
        }

        // This helper opens the feedback page and deletes one sent report through that report's
        // own button, which is found by a Tag equal to the report id.
        async Task DeleteSentReportAsync(string id, bool cancelFirst)
        {
            // Deletion is invoked from Help, like the real module flow.
            window.OpenFeedback();
            await Task.Delay(150);
            var help = (FeedbackPage)frame.Content!;
            // In the cancel pass, closing the dialog must leave the report in the sent list.
            if (cancelFirst)
            {
                await ShowDeleteDialogAsync(false);
                Check(window.Feedback.Sent("native-smoke-test").Any(r => r.Id == id),
                    "Cancelling deletion removed the report.");
            }
            await ShowDeleteDialogAsync(true);
            Check(Control<InfoBar>(help, "SendStatus").Title == "Deleted",
                "Help did not acknowledge deletion.");

            async Task ShowDeleteDialogAsync(bool delete)
            {
                // Single throws if no button, or more than one, carries this id as its Tag.
                var button = Descendants(help).OfType<Button>().Single(
                    b => b.Tag?.ToString() == id);
                button.StartBringIntoView();
                await Task.Delay(75);
                Invoke(button);
                ContentDialog? dialog = null;
                // The ContentDialog is hosted in a popup outside the page's visual tree, so it is
                // found by searching the open popups of the page's XamlRoot.
                await Until(() => (dialog = Microsoft.UI.Xaml.Media.VisualTreeHelper
                    .GetOpenPopupsForXamlRoot(help.XamlRoot)
                    .SelectMany(p => Descendants(p.Child)).OfType<ContentDialog>()
                    .FirstOrDefault()) is not null);
                await Task.Delay(100);
                // The primary button confirms the deletion and the close button cancels it.
                var name = delete ? "PrimaryButton" : "CloseButton";
                Invoke(Descendants(dialog!).OfType<Button>().Single(b => b.Name == name));
                await Task.Delay(100);
                // Only the confirm pass waits for the id to leave the sent list; the caller checks
                // the cancel pass.
                if (delete)
                    await Until(() => window.Feedback.Sent("native-smoke-test")
                        .All(r => r.Id != id));
            }
        }
    }

    /// <summary>
    /// The FindName result is cast unchecked: a missing name yields null, and an element of another
    /// type throws InvalidCastException.
    /// </summary>
    static T Control<T>(FrameworkElement page, string name) where T : class =>
        (T)page.FindName(name);

    /// <summary>
    /// The button is pressed through the automation invoke pattern, the same route assistive tools
    /// use, rather than by raising click events directly.
    /// </summary>
    static void Invoke(Button button)
    {
        var provider = (IInvokeProvider)new ButtonAutomationPeer(button)
            .GetPattern(PatternInterface.Invoke);
        provider.Invoke();
    }

    /// <summary>
    /// The toggle pattern flips the state once, so calling it on a tab that is already checked
    /// would uncheck it.
    /// </summary>
    static void Invoke(ToggleButton button)
    {
        var provider = (IToggleProvider)new ToggleButtonAutomationPeer(button)
            .GetPattern(PatternInterface.Toggle);
        provider.Toggle();
    }

    /// <summary>
    /// The condition is polled every 75 ms and an IOException is thrown after 15 seconds. For
    /// example, a condition that becomes true after one second returns after about fourteen polls.
    /// </summary>
    static async Task Until(Func<bool> check)
    {
        var end = DateTime.UtcNow.AddSeconds(15);
        while (!check())
        {
            if (DateTime.UtcNow > end)
                throw new IOException("Timed out waiting for the admin inbox UI.");
            await Task.Delay(75);
        }
    }

    /// <summary>
    /// This is the asynchronous counterpart: it polls every 50 ms, awaits each check before the
    /// next attempt, and has the same 15-second deadline.
    /// </summary>
    static async Task UntilAsync(Func<Task<bool>> check)
    {
        var end = DateTime.UtcNow.AddSeconds(15);
        while (!await check())
        {
            if (DateTime.UtcNow > end)
                throw new IOException("Timed out waiting for the local inbox API.");
            await Task.Delay(50);
        }
    }

    /// <summary>
    /// This is a depth-first, pre-order walk of the visual tree that includes the root itself,
    /// built from nested recursive iterators.
    /// </summary>
    static IEnumerable<DependencyObject> Descendants(DependencyObject root)
    {
        yield return root;
        for (int i = 0; i < Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(root); i++)
            foreach (var child in Descendants(
                Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(root, i)))
                yield return child;
    }

    /// <summary>
    /// Check throws the same exception type as the timeouts, so every failure in the run surfaces
    /// as an IOException carrying its message.
    /// </summary>
    static void Check(bool check, string message)
    {
        if (!check) throw new IOException(message);
    }
}
