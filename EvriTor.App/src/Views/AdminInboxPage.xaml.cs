/*
 * Shows the administrator inbox. Tickets come from an AdminInboxWorkspace built on the window's
 * inbox service, and the page shows them as a list with a detail card and a status editor, next to
 * crash analytics from window.Admin and report counts and editor-funnel stats from
 * window.Reporting. Each source raises Changed, which triggers its own render method. Three flags
 * are shared by all handlers. `active` cuts off every async continuation after unload, `rendering`
 * makes handlers ignore control changes that Render makes itself, and `draftDirty` blocks
 * refreshes, list switches and reselection until the edit is saved or discarded. OnLoaded
 * subscribes, checks access and loads before it starts the timer, and OnUnloaded undoes these
 * steps and disposes the workspace.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using EvriTor.Contracts;
using EvriTor.Core.AdminInbox;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.System;

namespace EvriTor.App.Views;

public sealed partial class AdminInboxPage : Page
{
    /// <summary>
    /// Supplies the shared services used here: Inbox, AdminWork (access and capabilities), Admin
    /// (crash analytics) and Reporting.
    /// </summary>
    private readonly MainWindow window;
    /// <summary>
    /// Created once per page instance and disposed in OnUnloaded; its Changed event drives Render.
    /// </summary>
    private readonly AdminInboxWorkspace state;
    /// <summary>
    /// Started only at the end of OnLoaded and stopped on unload.
    /// </summary>
    private readonly DispatcherTimer refreshTimer = new() { Interval = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Bound to InboxList and reconciled in place by Render rather than replaced, so existing list
    /// items are reused.
    /// </summary>
    private readonly ObservableCollection<Row> rows = [];
    /// <summary>
    /// `rendering` is true only inside Render's try block. `draftDirty` means the status editor
    /// differs from the selected ticket's stored values.
    /// </summary>
    private bool active, rendering, draftDirty;
    /// <summary>
    /// Holds "id:revision" of the ticket last copied into the editor; clearing it forces the next
    /// Render to reload the editor fields.
    /// </summary>
    private string renderedTicket = "";
    /// <summary>
    /// Either "issues" or "features"; passed to the workspace refresh and used for titles, empty
    /// text and crash-panel visibility.
    /// </summary>
    private string kind = "issues";
    public AdminInboxPage(MainWindow window)
    {
        this.window = window;
        state = new AdminInboxWorkspace(window.Inbox);
        InitializeComponent();
        InboxList.ItemsSource = rows;
        refreshTimer.Tick += async (_, _) =>
        {
            // Skips a tick while loading, while an edit is unsaved, or after extra pages were
            // loaded, so a periodic refresh never discards input or the pages being browsed.
            if (active && !state.Loading && !draftDirty && !state.MultiplePagesLoaded)
            {
                await RefreshAsync();
            }
        };
    }
    /// <summary>
    /// Subscribes before the first await. After each await it checks `active` again, because the
    /// page may have been unloaded while the call was pending.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs args)
    {
        active = true;
        state.Changed += Render;
        window.AdminWork.Changed += OnAccessChanged;
        window.Admin.Changed += RenderCrashes;
        // Asks Reporting to also fetch the editor funnel while this page is shown; it is reset to
        // false on unload.
        window.Reporting.IncludeFunnel = true;
        window.Reporting.Changed += RenderReporting;
        RenderReporting();
        ReviewNotice.IsOpen = window.IsAdminInboxReview;
        ReviewActions.Visibility = window.IsAdminInboxReview ? Visibility.Visible : Visibility.Collapsed;
        await window.AdminWork.CheckAccessAsync();
        if (!active) return;
        await RefreshAsync();
        if (!active) return;
        if (window.Admin.Allowed)
        {
            // The "30d" range matches the "last 30 days" wording in RenderCrashes.
            await window.Admin.RefreshAsync("30d");
        }
        if (!active) return;
        RenderCrashes();
        refreshTimer.Start();
    }
    /// <summary>
    /// Stops the timer and unhooks handlers before disposing the workspace, then clears the
    /// displayed text and list sources.
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs args)
    {
        active = false;
        refreshTimer.Stop();
        state.Changed -= Render;
        window.AdminWork.Changed -= OnAccessChanged;
        window.Admin.Changed -= RenderCrashes;
        state.Dispose();
        window.Reporting.IncludeFunnel = false;
        window.Reporting.Changed -= RenderReporting;
        NotificationSummary.Text = ReportingConnection.Text = CrashVolume.Text = EditorFunnel.Text = "";
        rows.Clear();
        InboxList.ItemsSource = null;
        CrashList.ItemsSource = null;
        DetailDescription.Text = DetailMetadata.Text = RequesterText.Text = Notes.Text = FixedVersion.Text = "";
        RequesterPanel.Visibility = Visibility.Collapsed;
    }
    /// <summary>
    /// Rebinds the workspace to the account owner only when ticket access exists and the app is
    /// usable; otherwise it binds null.
    /// </summary>
    private void OnAccessChanged()
    {
        if (!active) return;
        state.Bind(window.AdminWork.HasAccess && window.CanUseApp ? window.AccountOwner() : null);
        Render();
    }
    /// <summary>
    /// Returns the selected item's Tag, or "all" when nothing is selected or the tag is null.
    /// </summary>
    private static string Choice(ComboBox box) => (box.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "all";
    /// <summary>
    /// Re-checks access only when it is missing. Without access it shows a notice and returns
    /// before any ticket load. Otherwise it loads tickets with the current kind, status filter and
    /// trimmed version text, then refreshes reporting counts.
    /// </summary>
    private async Task RefreshAsync()
    {
        if (!active || draftDirty) return;
        if (!window.AdminWork.HasAccess)
        {
            await window.AdminWork.CheckAccessAsync();
            if (!active) return;
        }
        state.Bind(window.AdminWork.HasAccess && window.CanUseApp ? window.AccountOwner() : null);
        if (!window.AdminWork.HasAccess)
        {
            Notice.Message = window.AdminWork.Notice ?? "Ticket access is unavailable. The backend and your ticket-view permission must be configured before submissions can be loaded.";
            Notice.IsOpen = true;
            RenderCrashes();
            return;
        }
        await state.RefreshAsync(kind, Choice(StatusFilter), VersionFilter.Text.Trim());
        await window.Reporting.RefreshAsync();
    }
    private async void OnIssues(object sender, RoutedEventArgs args) => await SelectKindAsync("issues");
    private async void OnFeatures(object sender, RoutedEventArgs args) => await SelectKindAsync("features");
    /// <summary>
    /// While an edit is unsaved, the click has already toggled a tab, so both tabs are set back to
    /// the current kind before returning.
    /// </summary>
    private async Task SelectKindAsync(string value)
    {
        if (draftDirty)
        {
            IssuesTab.IsChecked = kind == "issues";
            FeaturesTab.IsChecked = kind == "features";
            SaveStatus.Text = "Save or discard the status edit before changing lists.";
            return;
        }
        kind = value;
        IssuesTab.IsChecked = kind == "issues";
        FeaturesTab.IsChecked = kind == "features";
        // Clearing the signature makes the editor reload from whichever ticket the new list
        // selects.
        renderedTicket = "";
        await RefreshAsync();
        RenderCrashes();
    }
    /// <summary>
    /// Unlike the timer, a manual refresh also reloads the 30-day crash analytics when permitted.
    /// </summary>
    private async void OnRefresh(object sender, RoutedEventArgs args)
    {
        if (draftDirty) { SaveStatus.Text = "Save or discard the status edit first."; return; }
        await RefreshAsync();
        if (window.Admin.Allowed) await window.Admin.RefreshAsync("30d");
    }
    /// <summary>
    /// After more pages load, MultiplePagesLoaded becomes true and the timer stops refreshing.
    /// </summary>
    private async void OnMore(object sender, RoutedEventArgs args)
    {
        if (!draftDirty) await state.LoadMoreAsync();
    }
    private async void OnFilterChanged(object sender, SelectionChangedEventArgs args)
    {
        if (active && !draftDirty) await RefreshAsync();
    }
    private async void OnFilterKey(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs args)
    {
        // Enter refreshes the version filter; Handled stops the key from routing further.
        // RefreshAsync itself returns early when an edit is unsaved.
        if (args.Key == VirtualKey.Enter)
        {
            args.Handled = true;
            await RefreshAsync();
        }
    }
    private async void OnSelected(object sender, SelectionChangedEventArgs args)
    {
        // Ignores selection changes that Render makes while syncing the list.
        if (rendering || InboxList.SelectedItem is not Row row) return;
        if (draftDirty)
        {
            SaveStatus.Text = "Save the current status before selecting another report, or select Discard edits.";
            // Render resets the list selection to the workspace's selected ticket (when not
            // loading), which undoes the user's click.
            Render();
            return;
        }
        renderedTicket = "";
        await state.SelectAsync(row.Ticket.Id);
        DetailCard.StartBringIntoView();
    }
    private void OnDraftChanged(object sender, SelectionChangedEventArgs args) => UpdateDraft();
    private void OnDraftTextChanged(object sender, TextChangedEventArgs args) => UpdateDraft();
    /// <summary>
    /// Dirty when the chosen status tag or the trimmed fixed version differs from the ticket. For
    /// example, status "open" with no fixed version, edited to "resolved" and "2.1", is dirty; a
    /// null FixedInVersion compares as "".
    /// </summary>
    private void UpdateDraft()
    {
        if (rendering || state.Selected is not { } ticket) return;
        draftDirty = Choice(EditStatus) != ticket.Status || FixedVersion.Text.Trim() != (ticket.FixedInVersion ?? "");
        // The fixed-version box is editable only with ManageTickets and only for the "resolved"
        // status.
        FixedVersion.IsEnabled = window.AdminWork.Capabilities?.ManageTickets == true && Choice(EditStatus) == "resolved";
        if (draftDirty) SaveStatus.Text = "Unsaved status edit · automatic refresh paused.";
    }
    private async void OnSave(object sender, RoutedEventArgs args)
    {
        if (window.AdminWork.Capabilities?.ManageTickets != true) return;
        // A fixed version is sent only with "resolved"; any other status sends null. If the save
        // fails, or the page has unloaded, the draft stays dirty.
        if (await state.SaveAsync(Choice(EditStatus), Choice(EditStatus) == "resolved" ? FixedVersion.Text.Trim() : null) && active)
        {
            draftDirty = false;
            renderedTicket = "";
            Render();
            SaveStatus.Text = "Status saved.";
        }
    }
    /// <summary>
    /// Clearing the signature makes Render copy the ticket's stored status and version back into
    /// the editor.
    /// </summary>
    private void OnDiscard(object sender, RoutedEventArgs args)
    {
        draftDirty = false;
        renderedTicket = "";
        SaveStatus.Text = "";
        Render();
    }
    /// <summary>
    /// Reconciles rows with state.Items by ticket Id: a missing ticket is inserted at its index, an
    /// existing row is moved there, and the Row is replaced when the ticket instance changed. Extra
    /// rows are then trimmed. For rows [A,B,C] and items [B,D]: B moves to 0 giving [B,A,C], D is
    /// inserted at 1 giving [B,D,A,C], and trimming leaves [B,D].
    /// </summary>
    private void Render()
    {
        if (!active) return;
        rendering = true;
        try
        {
            Busy.IsActive = state.Loading;
            RefreshButton.IsEnabled = MoreButton.IsEnabled = !state.Loading && !draftDirty;
            MoreButton.Visibility = state.HasMore ? Visibility.Visible : Visibility.Collapsed;
            Notice.Message = state.Error ?? window.AdminWork.Notice ?? "";
            Notice.IsOpen = !string.IsNullOrEmpty(Notice.Message);
            for (int i = 0; i < state.Items.Length; i++)
            {
                var ticket = state.Items[i];
                var existing = rows.FirstOrDefault(row => row.Ticket.Id == ticket.Id);
                if (existing is null)
                {
                    rows.Insert(i, new Row(ticket));
                    continue;
                }
                var from = rows.IndexOf(existing);
                if (from != i) rows.Move(from, i);
                if (!ReferenceEquals(existing.Ticket, ticket))
                {
                    // Replacing the Row raises a replace notification, so the item template
                    // re-reads Title and Metadata, which are computed from Ticket.
                    rows[i] = new Row(ticket);
                }
            }
            while (rows.Count > state.Items.Length) rows.RemoveAt(rows.Count - 1);
            // Selection is left alone while loading; it becomes null when the selected ticket is
            // not among the rows.
            if (!state.Loading) InboxList.SelectedItem = rows.FirstOrDefault(row => row.Ticket.Id == state.Selected?.Id);
            // "new" counts only loaded tickets whose status is "open".
            Summary.Text = state.ReadAt is null ? (state.Loading ? "Loading reports…" : "Reports have not been loaded. Refresh to retry.") : $"{state.Items.Length} {(state.Items.Length == 1 ? "report" : "reports")} loaded · {state.Items.Count(t => t.Status == "open")} new{(state.HasMore ? " · more available" : "")}";
            Freshness.Text = state.ReadAt is { } readTime ? $"Updated {readTime.ToLocalTime():h:mm:ss tt}. Counts describe the reports loaded here.{(state.MultiplePagesLoaded ? " Automatic refresh paused while browsing more reports." : "")}" : "";
            HistoryNote.Text = state.ReadAt is null ? "" : state.HistoryComplete ? "Includes indexed existing submissions." : "Older submissions are still being indexed. Refresh continues the import; this is not a complete history yet.";
            EmptyState.Visibility = !state.Loading && state.Error is null && state.ReadAt is not null && state.Items.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            EmptyState.Text = kind == "features" ? "No feature requests match these filters." : "No user issues match these filters.";
            RequesterPanel.Visibility = state.Selected?.Category == "feature" ? Visibility.Visible : Visibility.Collapsed;
            RequesterText.Text = state.Selected?.Category == "feature" ? AdminRequesterText.Format(state.Requester) : "";
            DetailCard.Visibility = state.Selected is null ? Visibility.Collapsed : Visibility.Visible;
            if (state.Selected is null)
            {
                DetailTitle.Text = DetailDescription.Text = DetailMetadata.Text = RequesterText.Text = Notes.Text = FixedVersion.Text = "";
                RequesterPanel.Visibility = Visibility.Collapsed;
                renderedTicket = "";
                // With nothing selected, any pending edit is dropped, which also lets automatic
                // refresh resume.
                draftDirty = false;
                SaveStatus.Text = "";
            }
            if (state.Selected is { } selected)
            {
                DetailTitle.Text = kind == "features" ? "Feature request" : "User issue";
                DetailDescription.Text = selected.Description;
                DetailMetadata.Text = $"{Row.Source(selected.Source)}{(selected.IsTest ? " · local test" : "")} · latest app {selected.AppVersion}\nFirst received {selected.CreatedAt.ToLocalTime():g} · last received {(selected.LastSeenAt ?? selected.CreatedAt).ToLocalTime():g}\n{selected.Occurrences} {(selected.Occurrences == 1 ? "report" : "reports")} · {selected.AffectedUsers} reporting {(selected.AffectedUsers == 1 ? "account" : "accounts")}";
                var signature = selected.Id + ":" + selected.Revision;
                // The editor is overwritten only when the ticket or its revision changes and no
                // edit is pending, so background renders never replace what the user typed.
                if (renderedTicket != signature && !draftDirty)
                {
                    EditStatus.SelectedItem = EditStatus.Items.OfType<ComboBoxItem>().FirstOrDefault(i => i.Tag?.ToString() == selected.Status);
                    FixedVersion.Text = selected.FixedInVersion ?? "";
                    renderedTicket = signature;
                }
                Notes.Text = selected.Notes.Length == 0 ? "No internal notes." : string.Join("\n\n", selected.Notes.Select(n => $"{n.CreatedAt.ToLocalTime():g}\n{n.Text}"));
            }
            var canManage = window.AdminWork.Capabilities?.ManageTickets == true;
            EditStatus.IsEnabled = SaveButton.IsEnabled = canManage && !state.Loading;
            FixedVersion.IsEnabled = canManage && !state.Loading && Choice(EditStatus) == "resolved";
            UsageButton.IsEnabled = window.Admin.Allowed;
            AdvancedButton.IsEnabled = window.AdminWork.HasAccess;
        }
        finally { rendering = false; }
        RenderCrashes();
    }
    /// <summary>
    /// The crash panel shows only on the issues list when analytics are allowed; the list is bound
    /// only when the report's "errors" section is ready.
    /// </summary>
    private void RenderCrashes()
    {
        if (!active) return;
        CrashPanel.Visibility = kind == "issues" && window.Admin.Allowed ? Visibility.Visible : Visibility.Collapsed;
        var report = window.Admin.Report;
        CrashList.ItemsSource = report?.Ready("errors") == true ? report.Errors : null;
        CrashNote.Text = report?.Ready("errors") != true
            ? window.Admin.Error ?? "Existing crash analytics are not available. This is separate from the submission inbox."
            : $"{report.Errors.Count} existing crash/setup reports loaded for the last 30 days. Delayed reports identify the reporting account, which may differ from the account present at the crash.";
    }
    private void OnUsage(object sender, RoutedEventArgs args) => window.OpenAdminAnalytics("overview");
    private async void OnMarkReportsRead(object sender, RoutedEventArgs args) => await window.Reporting.MarkReadAsync();

    /// <summary>
    /// Builds the unread summary, connection line, crash-volume line and editor funnel from
    /// Reporting's Snapshot and Funnel. Without a snapshot it shows placeholders and keeps Mark
    /// read disabled; Mark read is also disabled while loading or when a connection warning is
    /// present.
    /// </summary>
    private void RenderReporting()
    {
        if (!active) return;
        var reporting = window.Reporting;
        var counts = reporting.Snapshot;
        NotificationSummary.Text = counts is null
            ? reporting.Loading ? "Checking for new reports…" : "New report counts are unavailable."
            : $"{counts.Counts.IssueGroups} unread issue groups · {counts.Counts.Features} unread feature requests";
        ReportingConnection.Text = reporting.Notice
            ?? (counts is null ? "" : $"Reporting connected · checked {counts.AsOf.ToLocalTime():h:mm:ss tt}. Badge counts incoming groups; repeat reports can make a group unread again.");
        // Appended after the connection text, so it also shows when a Reporting notice replaced
        // the default line.
        if (counts?.BackendErrorAlert == true)
            ReportingConnection.Text += $"\nBackend error alert: {counts.Counts.BackendFailuresRecent} failed requests received in the current minute and previous four minutes.";
        // The elevated-volume alert wording wins over the new-crash-group wording; neither prefix
        // appears when both flags are false.
        CrashVolume.Text = counts is null ? ""
            : $"{(counts.CrashVolumeAlert ? "Crash report volume is elevated. " : counts.Counts.NewCrashGroup ? "New crash reports. " : "")}{counts.Counts.CrashReports15Minutes} crash reports received in the last 15 minutes; {counts.Counts.CrashReportsPreviousHour} in the preceding hour. Delivery may be delayed until the app reopens.";
        MarkReportsRead.IsEnabled = counts is not null && !reporting.Loading && !reporting.ConnectionWarning;
        var funnel = reporting.Funnel;
        EditorFunnel.Text = funnel is null
            ? "Editor stats are unavailable."
            : funnel.HasObservations
            ? $"{FunnelLine("Clip library", funnel.Library)}\n\n{FunnelLine("Recordings", funnel.Recording)}" +
                $"\n\nUpdated {funnel.AsOf.ToLocalTime():g}. Sessions are grouped by the UTC day their first event was received."
            : "No editor events received yet. This starts with updated clients; historical activity is not included.";
    }
    /// <summary>
    /// Produces three lines per stage; imports are shown as completed over started, e.g. "3/5
    /// completed".
    /// </summary>
    private static string FunnelLine(string label, EditorStageTotals totals) =>
        $"{label}\nImport: {totals.ImportCompleted}/{totals.ImportStarted} completed · Opened: {totals.Opened} · Trimmed: {totals.Trimmed}" +
        $"\nExport sessions: {totals.ExportStarted} started · {totals.ExportCompleted} completed · {totals.ExportFailed} failed" +
        $"\nExport attempts: {totals.ExportAttempts} started · {totals.CompletedExports} completed · {totals.FailedExports} failed · {totals.CancelledExports} cancelled";
    private void OnAdvanced(object sender, RoutedEventArgs args) => window.OpenAdminAdvancedTickets();
    private void OnFeedback(object sender, RoutedEventArgs args) => window.OpenFeedback();
    /// <summary>
    /// Runs only in review mode. The button is disabled during the attempt and re-enabled in
    /// finally even if the call throws.
    /// </summary>
    private async void OnTryFailure(object sender, RoutedEventArgs args)
    {
        if (!window.IsAdminInboxReview) return;
        TryFailureButton.IsEnabled = false;
        try
        {
            await window.TryLocalExportFailureAsync();
            ReviewActionStatus.Text = window.Issues.LastStatus;
            await RefreshAsync();
        }
        finally { TryFailureButton.IsEnabled = true; }
    }
    /// <summary>
    /// List item wrapping one ticket; Title and Metadata are recomputed from Ticket on each read.
    /// </summary>
    private sealed record Row(AdminTicket Ticket)
    {
        public string Title => Ticket.Description;
        public string Metadata => $"{Source(Ticket.Source)} · {Status(Ticket.Status)} · latest app {Ticket.AppVersion} · {(Ticket.LastSeenAt ?? Ticket.CreatedAt).ToLocalTime():MMM d, h:mm tt} · {Ticket.Occurrences} {(Ticket.Occurrences == 1 ? "report" : "reports")}";
        /// <summary>
        /// Any unrecognised source value falls through to "Administrator".
        /// </summary>
        public static string Source(string source) => source switch { "automatic" => "Automatic issue", "current_app" => "User submission", _ => "Administrator" };
        /// <summary>
        /// Any unrecognised status falls through to "Ready for review".
        /// </summary>
        private static string Status(string status) => status switch { "open" => "New", "investigating" => "Investigating", "in_progress" => "In progress", "resolved" => "Fixed", "needs_information" => "Needs details", _ => "Ready for review" };
    }
}
