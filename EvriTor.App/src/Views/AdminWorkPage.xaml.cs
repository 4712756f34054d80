/*
 * Drives an administrator page with two views, a ticket list and a work list, over a shared
 * AdminWorkWorkspace that holds the loaded data. Handlers check access and capabilities, then call
 * async workspace methods. The workspace raises Changed, and RefreshView rebuilds the controls
 * from its state, so most handlers never set controls directly. A preview panel drafts a work
 * request from the selected ticket or a previous job, and a preview epoch counter lets awaited
 * dispatches and follow-ups see whether that preview was cleared or replaced in the meantime.
 * Loading subscribes to Changed; unloading unsubscribes and wipes controls and filters.
 */
using EvriTor.Contracts;
using Microsoft.UI.Xaml.Navigation;

namespace EvriTor.App.Views;

public sealed partial class AdminWorkPage : Microsoft.UI.Xaml.Controls.Page
{
    /// <summary>
    /// Host window; supplies the shared workspace, the app-use gate, the admin access flag and the
    /// analytics navigation.
    /// </summary>
    private readonly MainWindow window;
    /// <summary>
    /// Workspace that every handler reads and mutates; its Changed event drives RefreshView.
    /// </summary>
    private readonly EvriTor.Core.AdminWork.AdminWorkWorkspace state;
    /// <summary>
    /// When true, the usage, users and errors buttons stay hidden; the public constructor passes
    /// false and the internal one defaults to true.
    /// </summary>
    private readonly bool fixture;
    /// <summary>
    /// Set between Loaded and Unloaded; awaited handlers recheck it after each await so they stop
    /// touching controls or loading more once the page has left.
    /// </summary>
    private bool active;
    /// <summary>
    /// Set while controls are repopulated, so SelectionChanged events raised by reassigning
    /// ItemsSource or SelectedItem do not start new selections.
    /// </summary>
    private bool rendering;
    /// <summary>
    /// Either "tickets" or "work"; picks which panel RefreshView shows and what SelectAsync loads.
    /// </summary>
    private string view;
    /// <summary>
    /// Ticket that scopes the work list; null lists work for all tickets.
    /// </summary>
    private string? workTicketId;
    /// <summary>
    /// Last applied ticket filters, reused by paging and by returning to the tickets view so
    /// results stay consistent with what was searched.
    /// </summary>
    private string query = "", category = "all", status = "all", source = "all", appVersion = "";
    /// <summary>
    /// Ticket the open preview was drafted from; null means no preview is open, and OnSend refuses
    /// to dispatch without it.
    /// </summary>
    private string? previewTicketId;
    /// <summary>
    /// Job id sent as the parent when the preview is a follow-up; null for a fresh request.
    /// </summary>
    private string? previewParentId;
    /// <summary>
    /// previewRevision is the ticket revision captured with the draft. previewEpoch grows on every
    /// ClearPreview; an awaited operation compares a saved copy with it to learn whether its
    /// preview still stands.
    /// </summary>
    private long previewRevision, previewEpoch;

    /// <summary>
    /// Public entry that uses the window's own workspace and lets the analytics buttons appear when
    /// admin access allows.
    /// </summary>
    public AdminWorkPage(MainWindow window, string view = "tickets") : this(window, window.AdminWork, view, false) { }
    internal AdminWorkPage(MainWindow window, EvriTor.Core.AdminWork.AdminWorkWorkspace state,
        string view = "tickets", bool fixture = true)
    { this.window = window; this.state = state; this.view = view; this.fixture = fixture; InitializeComponent(); }

    /// <summary>
    /// Subscribes before the first render so changes raised by the following loads reach the view.
    /// The work view starts unscoped (null ticket).
    /// </summary>
    private async void OnLoaded(object sender, Microsoft.UI.Xaml.RoutedEventArgs args)
    {
        active = true; state.Changed += RefreshView; RefreshView();
        if (view == "work")
        {
            await state.LoadWorkAsync(null, false);
            // active is rechecked because the page may unload during the work load; devices are
            // loaded only when they may be managed.
            if (active && (state.Capabilities?.ManageDevices ?? false)) await state.LoadDevicesAsync();
        }
        else await state.LoadTicketsAsync("", "all", "all", false, "all", ""); // fresh filter/query state every time Tickets is opened
    }
    /// <summary>
    /// Marks the page inactive so pending handlers stop after their awaits, then detaches from
    /// Changed, drops the workspace's loaded content and wipes every control.
    /// </summary>
    private void OnUnloaded(object sender, Microsoft.UI.Xaml.RoutedEventArgs args)
    {
        active = false;
        state.Changed -= RefreshView;
        state.ClearContent();
        ClearPrivateControls();
        // Query, app-version text, category, status and source are reset on unload to match the
        // fresh ticket load on the next visit.
        query = appVersion = "";
        category = status = source = "all";
        // The combo boxes are reset as well, so a later OnSearch reading them agrees with the
        // cleared fields.
        Choose(CategoryFilter, "all"); Choose(StatusFilter, "all"); Choose(SourceFilter, "all");
        // The next work visit lists work for all tickets.
        workTicketId = null;
    }

    /// <summary>
    /// Every handler requires this: page loaded, window allows app use and workspace reports
    /// access. Per-action capability checks come on top.
    /// </summary>
    private bool Allowed => active && window.CanUseApp && state.HasAccess;

    private void ClearPreview()
    {
        // Bumping the epoch before clearing invalidates any await that saved the old value, such
        // as the dispatch in OnSend or the ticket load in OnFollowUp.
        previewEpoch++;                   // retire any queued preview load
        previewTicketId = previewParentId = null;
        previewRevision = 0;
        InstructionBox.Text = ReportBox.Text = DiagnosticsBox.Text = AcceptanceBox.Text = BaseCommitText.Text = PreviewLink.Text = "";
        RepositoryBox.ItemsSource = null;
        PreviewPanel.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
    }
    /// <summary>
    /// Raises rendering for the duration so the ItemsSource resets do not fire selection handlers
    /// that load data. Runs on unload and when RefreshView finds access gone, so no ticket, job,
    /// device or pairing code stays on screen.
    /// </summary>
    private void ClearPrivateControls()
    {
        rendering = true;
        TicketList.ItemsSource = JobList.ItemsSource = DeviceList.ItemsSource = null;
        SearchBox.Text = AppVersionFilter.Text = ""; NewDescription.Text = NoteBox.Text = "";
        TicketMetadata.Text = TicketDescription.Text = TicketNotes.Text = "";
        JobMetadata.Text = JobSnapshot.Text = JobMessage.Text = ResultSummary.Text = ResultTests.Text = ResultChecks.Text = ResultPatch.Text = "";
        ResultBinding.Text = ReviewText.Text = "";
        PairingCode.Password = ""; PairingExpiry.Text = ""; HistoryNote.Text = "";
        WorkScope.Text = "";
        ClearPreview();
        JobDetail.Visibility = ResultPanel.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        TicketDetail.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        NoticeBar.Message = ""; NoticeBar.IsOpen = false; Busy.IsActive = false;
        rendering = false;
    }

    /// <summary>
    /// Clears any preview, switches the view and renders at once so the panel swaps before data
    /// arrives. Tickets reload with the stored filters and work with the stored ticket scope;
    /// devices follow only if the page is still active and they may be managed.
    /// </summary>
    internal async Task SelectAsync(string destination)
    {
        if (!Allowed) return;
        ClearPreview();
        view = destination; RefreshView();
        if (view == "work")
        {
            await state.LoadWorkAsync(workTicketId, false);
            if (active && (state.Capabilities?.ManageDevices ?? false)) await state.LoadDevicesAsync();
        }
        else await state.LoadTicketsAsync(query, category, status, false, source, appVersion);
    }
    private async void OnTickets(object sender, Microsoft.UI.Xaml.RoutedEventArgs args) => await SelectAsync("tickets");
    private async void OnWork(object sender, Microsoft.UI.Xaml.RoutedEventArgs args) => await SelectAsync("work");
    private void OnUsage(object sender, Microsoft.UI.Xaml.RoutedEventArgs args) => window.OpenAdminAnalytics("overview");
    private void OnUsers(object sender, Microsoft.UI.Xaml.RoutedEventArgs args) => window.OpenAdminAnalytics("users");
    private void OnErrors(object sender, Microsoft.UI.Xaml.RoutedEventArgs args) => window.OpenAdminAnalytics("errors");
    /// <summary>
    /// Reads the selected ComboBoxItem's Tag, falling back to its Content text, then "". An item
    /// with Tag "open" and Content "Open" yields "open".
    /// </summary>
    private static string Choice(Microsoft.UI.Xaml.Controls.ComboBox box) => box.SelectedItem is Microsoft.UI.Xaml.Controls.ComboBoxItem item ? item.Tag?.ToString() ?? item.Content?.ToString() ?? "" : "";
    /// <summary>
    /// Inverse of Choice: selects the first item whose Tag (or Content) equals value; with no match
    /// SelectedItem becomes null and the box shows nothing.
    /// </summary>
    private static void Choose(Microsoft.UI.Xaml.Controls.ComboBox box, string value) => box.SelectedItem = box.Items.OfType<Microsoft.UI.Xaml.Controls.ComboBoxItem>()
        .FirstOrDefault(i => (i.Tag?.ToString() ?? i.Content?.ToString()) == value);

    // ---- tickets ----
    private async void OnSearch(object sender, Microsoft.UI.Xaml.RoutedEventArgs args)
    { if (!Allowed) return; ClearPreview();
        // Captures every filter from the controls so later paging and view switches reuse exactly
        // what was searched; false asks for a fresh first page.
        query = SearchBox.Text.Trim(); category = Choice(CategoryFilter); status = Choice(StatusFilter); source = Choice(SourceFilter); appVersion = AppVersionFilter.Text.Trim(); await state.LoadTicketsAsync(query, category, status, false, source, appVersion); }
    /// <summary>
    /// Passes true to append the next page under the same stored filters.
    /// </summary>
    private async void OnMoreTickets(object sender, Microsoft.UI.Xaml.RoutedEventArgs args)
    { if (Allowed) await state.LoadTicketsAsync(query, category, status, true, source, appVersion); }
    private async void OnTicketSelected(object sender, Microsoft.UI.Xaml.Controls.SelectionChangedEventArgs args)
    {
        // Ignores selection changes caused by RefreshView reassigning the list, and deselection.
        if (rendering || !Allowed || TicketList.SelectedItem is not TicketRow row) return;
        // The preview and note box belong to the previous ticket, so both are cleared before the
        // new one loads.
        ClearPreview(); NoteBox.Text = "";
        await state.SelectTicketAsync(row.Id);
    }
    private async void OnSaveTicket(object sender, Microsoft.UI.Xaml.RoutedEventArgs args)
    { if (!Allowed || !(state.Capabilities?.ManageTickets ?? false)) return;
        // Status and priority come from the combo boxes, which RefreshView set from the selected
        // ticket.
        await state.UpdateTicketAsync(Choice(TicketStatus), Choice(TicketPriority)); }
    private async void OnAddNote(object sender, Microsoft.UI.Xaml.RoutedEventArgs args)
    {
        if (!Allowed || state.Capabilities?.ManageTickets != true) return;
        string note = NoteBox.Text;
        await state.AddNoteAsync(note);
        // Clears the box only if the page is still shown, the workspace reported no notice and the
        // text was not edited during the await, so a failed or superseded note stays for retry.
        if (active && state.Notice is null && NoteBox.Text == note) NoteBox.Text = "";
    }
    private async void OnCreate(object sender, Microsoft.UI.Xaml.RoutedEventArgs args)
    {
        if (!Allowed || state.Capabilities?.ManageTickets != true) return;
        string description = NewDescription.Text;
        await state.CreateTicketAsync(Choice(NewCategory), description);
        // Same rule as OnAddNote: the text stays if creation reported a notice or the user typed
        // meanwhile.
        if (active && state.Notice is null && NewDescription.Text == description) NewDescription.Text = "";
    }
    // ---- preview and dispatch ----
    private void OnAsk(object sender, Microsoft.UI.Xaml.RoutedEventArgs args)
    { OpenPreview(); }
    /// <summary>
    /// Needs dispatch capability, a selected ticket whose source is not deleted and at least one
    /// repository; otherwise it returns and leaves any existing preview. Builds an investigate
    /// draft against the first repository, records ticket id and revision for OnSend and leaves the
    /// parent null; OnFollowUp adjusts the fields afterwards.
    /// </summary>
    internal void OpenPreview()
    {
        if (!Allowed || state.Capabilities?.DispatchWork != true || state.SelectedTicket is not { SourceDeleted: false } ticket) return;
        var repositories = state.Capabilities.Repositories;
        if (repositories.Length == 0) return;
        ClearPreview();
        var draft = EvriTor.Core.AdminWork.AdminWorkPreview.FromTicket(ticket, repositories[0], "investigate",
            $"Investigate this ticket and explain the findings.",
            "", "Describe the evidence, tests run and checks still needed.");
        previewTicketId = draft.TicketId; previewRevision = draft.TicketRevision; previewParentId = null;
        RepositoryBox.ItemsSource = repositories; RepositoryBox.SelectedIndex = 0;
        ModeBox.SelectedIndex = 0;
        ((Microsoft.UI.Xaml.Controls.ComboBoxItem)ModeBox.Items[1]).IsEnabled = state.Capabilities?.PreparePatchAvailable ?? false;
        InstructionBox.Text = draft.Instruction;
        ReportBox.Text = draft.ReportExcerpt;
        DiagnosticsBox.Text = draft.Diagnostics;
        AcceptanceBox.Text = draft.AcceptanceCriteria;
        PreviewLink.Text = $"New work session for ticket {ticket.Id}";
        PreviewPanel.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
    }
    /// <summary>
    /// Shows the base commit the selected repository binds to; blank when nothing is selected, as
    /// after ClearPreview nulls ItemsSource.
    /// </summary>
    private void OnRepositoryChanged(object sender, Microsoft.UI.Xaml.Controls.SelectionChangedEventArgs args)
        => BaseCommitText.Text = RepositoryBox.SelectedItem is AdminRepository repository ? "Exact base: " + repository.BaseCommit : "";
    private void OnDiscardPreview(object sender, Microsoft.UI.Xaml.RoutedEventArgs args) => ClearPreview();
    /// <summary>
    /// Builds the work draft from the edited preview text and the chosen repository and base
    /// commit; mode falls back to "investigate" when the selected item has no Tag.
    /// </summary>
    private async void OnSend(object sender, Microsoft.UI.Xaml.RoutedEventArgs args)
    {
        if (!Allowed || state.Capabilities?.DispatchWork != true || previewTicketId is null
            || RepositoryBox.SelectedItem is not AdminRepository repository) return;
        string ticketId = previewTicketId; long revision = previewRevision;
        string mode = (ModeBox.SelectedItem as Microsoft.UI.Xaml.Controls.ComboBoxItem)?.Tag?.ToString() ?? "investigate";
        var draft = new WorkDraft(ticketId, revision, mode, repository.Id, repository.BaseCommit,
            InstructionBox.Text, ReportBox.Text, DiagnosticsBox.Text, AcceptanceBox.Text, previewParentId);
        // The saved epoch, ticket and revision are compared after the dispatch. If the preview was
        // cleared or reopened, the page unloaded, or a notice was raised, the page stays as it is;
        // only a clean dispatch scopes work to the ticket and switches to the work view.
        long epoch = previewEpoch;
        await state.DispatchAsync(draft);
        if (!active || epoch != previewEpoch || previewTicketId != draft.TicketId || previewRevision != draft.TicketRevision || state.Notice is not null) return;
        workTicketId = draft.TicketId;
        ClearPreview();
        await SelectAsync("work");
    }
    private async void OnTicketWork(object sender, Microsoft.UI.Xaml.RoutedEventArgs args)
    {
        // Scopes the work list to the selected ticket before switching; SelectAsync performs the
        // access check.
        if (state.SelectedTicket is not { } ticket) return;
        workTicketId = ticket.Id; await SelectAsync("work");
    }

    private async void OnRefreshWork(object sender, Microsoft.UI.Xaml.RoutedEventArgs args)
    { if (Allowed) { await state.LoadWorkAsync(workTicketId, false); if (active && (state.Capabilities?.ManageDevices ?? false)) await state.LoadDevicesAsync(); } }
    private async void OnAllWork(object sender, Microsoft.UI.Xaml.RoutedEventArgs args)
    { workTicketId = null; if (Allowed) await state.LoadWorkAsync(null, false); }
    private async void OnMoreWork(object sender, Microsoft.UI.Xaml.RoutedEventArgs args)
    { if (Allowed) await state.LoadWorkAsync(workTicketId, true); }
    private async void OnJobSelected(object sender, Microsoft.UI.Xaml.Controls.SelectionChangedEventArgs args)
    { if (!rendering && Allowed && JobList.SelectedItem is JobRow row) await state.SelectJobAsync(row.Id); }
    private async void OnCancel(object sender, Microsoft.UI.Xaml.RoutedEventArgs args)
    { if (Allowed && (state.Capabilities?.DispatchWork ?? false)) await state.CancelSelectedJobAsync(); }
    private async void OnAccept(object sender, Microsoft.UI.Xaml.RoutedEventArgs args)
    { if (Allowed && (state.Capabilities?.ReviewWork ?? false)) await state.ReviewSelectedJobAsync("accepted"); }
    private async void OnReject(object sender, Microsoft.UI.Xaml.RoutedEventArgs args)
    { if (Allowed && (state.Capabilities?.ReviewWork ?? false)) await state.ReviewSelectedJobAsync("rejected"); }
    /// <summary>
    /// Drafts a follow-up to the selected job. Clears the preview and saves the epoch, loads the
    /// job's ticket, and gives up if the page left, the preview changed, or the selected job or
    /// ticket moved during the await.
    /// </summary>
    private async void OnFollowUp(object sender, Microsoft.UI.Xaml.RoutedEventArgs args)
    {
        if (!Allowed || state.Capabilities?.DispatchWork != true || state.SelectedJob is not { } job) return;
        ClearPreview(); long epoch = previewEpoch;
        await state.SelectTicketAsync(job.TicketId);
        if (!active || epoch != previewEpoch || state.SelectedJob?.Id != job.Id || state.SelectedTicket?.Id != job.TicketId) return;
        OpenPreview();
        // OpenPreview may have declined, for example when the source is deleted or no repository
        // is listed.
        if (previewTicketId is null) return;
        // The follow-up must use the job's repository and base commit; if the current capabilities
        // list no such pair, the preview is dropped rather than sent against another base.
        var repository = state.Capabilities?.Repositories.FirstOrDefault(r => r.Id == job.Snapshot.Repository && r.BaseCommit == job.Snapshot.BaseCommit);
        if (repository is null) { ClearPreview(); return; }
        RepositoryBox.SelectedItem = repository; previewParentId = job.Id;
        PreviewLink.Text = $"Follow-up to {job.Id} · Session {job.Snapshot.SessionId ?? job.Id} · Ticket {job.TicketId}";
        InstructionBox.Text = $"Follow up on work {job.Id}.\n\n";
        // Gathers the previous instruction, the result summary (or job message, or a fixed text)
        // and the checks, then passes them through Redact before they reach Diagnostics.
        string context = $"Previous instruction:\n{job.Snapshot.Instruction}\n\nPrevious result:\n{job.Result?.Summary ?? job.Message ?? "No result returned."}\n\nPrevious checks:\n{job.Result?.TestsRun}\n{job.Result?.ChecksNeeded}";
        context = EvriTor.Core.AdminWork.AdminWorkPreview.Redact(context);
        // Text over 16000 characters is cut to its first 15900 and tagged; a 20000-character
        // context becomes 15900 characters plus the notice.
        DiagnosticsBox.Text = context.Length > 16000 ? context[..15900] + "\n[Context shortened; review before sending.]" : context;
    }
    private async void OnDevices(object sender, Microsoft.UI.Xaml.RoutedEventArgs args)
    { if (Allowed && (state.Capabilities?.ManageDevices ?? false)) await state.LoadDevicesAsync(); }
    private async void OnPair(object sender, Microsoft.UI.Xaml.RoutedEventArgs args)
    { if (Allowed && (state.Capabilities?.ManageDevices ?? false)) await state.CreatePairingAsync(); }
    private async void OnRevoke(object sender, Microsoft.UI.Xaml.RoutedEventArgs args)
    { if (Allowed && (state.Capabilities?.ManageDevices ?? false) && DeviceList.SelectedItem is DeviceRow row) await state.RevokeDeviceAsync(row.Id); }

    /// <summary>
    /// Runs directly and on every Changed event. Without access it wipes the private controls and
    /// hides both panels. Otherwise it rebuilds lists, detail panes and button states from the
    /// workspace under the rendering flag, disabling actions while the workspace is loading.
    /// </summary>
    private void RefreshView()
    {
        if (!active) return;
        if (!state.HasAccess)
        {
            ClearPrivateControls();
            AccessNote.Text = "Tickets and Work access is unavailable. Retry from Settings when connected.";
            TicketsPanel.Visibility = WorkPanel.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            return;
        }
        rendering = true;
        var capabilities = state.Capabilities; bool enabled = !state.Loading;
        AccessNote.Text = "Current app feedback and administrator tickets. Legacy records require a separately approved import.";
        Busy.IsActive = state.Loading;
        NoticeBar.Message = state.Notice ?? "";
        NoticeBar.IsOpen = !string.IsNullOrEmpty(state.Notice);
        // Analytics buttons appear only when fixture is false and the window's admin access is
        // allowed.
        UsageButton.Visibility = UsersButton.Visibility = ErrorsButton.Visibility =
            !fixture && window.Admin.Allowed ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
        TicketsTab.IsChecked = view == "tickets"; WorkTab.IsChecked = view == "work";
        TicketsPanel.Visibility = view == "tickets" ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
        WorkPanel.Visibility = view == "work" ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
        SearchButton.IsEnabled = RefreshWorkButton.IsEnabled = AllWorkButton.IsEnabled = TicketList.IsEnabled = JobList.IsEnabled = enabled;
        MoreTicketsButton.IsEnabled = enabled && state.TicketsHasMore;
        MoreWorkButton.IsEnabled = enabled && state.WorkHasMore;
        HistoryNote.Text = state.HistoryComplete
            ? "Current source coverage is complete for this query. Each ticket retains its source; deleted reports cannot be sent."
            : "Historical coverage is incomplete. Older feedback may be absent; this is not a full historical inbox.";
        // Row labels join category, status, priority and source; underscores in status become
        // spaces, so "in_review" shows as "in review".
        var tickets = state.Tickets.Select(t => new TicketRow(t.Id, $"{t.Category} · {t.Status.Replace('_', ' ')} · {t.Priority} · {t.Source}{(t.SourceDeleted ? " · Source deleted" : "")}", t.Description)).ToArray();
        TicketList.ItemsSource = tickets;
        // Rows are new records on each render, so the workspace's selected ticket is matched by id
        // and reselected.
        TicketList.SelectedItem = tickets.FirstOrDefault(r => r.Id == state.SelectedTicket?.Id);
        CreatePanel.Visibility = TriagePanel.Visibility = NoteBox.Visibility = AddNoteButton.Visibility =
            capabilities.ManageTickets ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
        CreateButton.IsEnabled = SaveTicketButton.IsEnabled = AddNoteButton.IsEnabled = enabled && capabilities.ManageTickets;
        if (state.SelectedTicket is { } ticket)
        {
            TicketDetail.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
            TicketMetadata.Text = $"{ticket.Id} · Source: {ticket.Source} · App {ticket.AppVersion} · {ticket.CreatedAt.ToLocalTime():g} · Revision {ticket.Revision}" + (ticket.SourceDeleted ? " · Original source deleted" : "");
            TicketDescription.Text = ticket.Description;
            TicketNotes.Text = string.Join("\n\n", ticket.Notes.Select(n => $"{n.CreatedAt.ToLocalTime():g} · {n.Actor}\n{n.Text}"));
            Choose(TicketStatus, ticket.Status); Choose(TicketPriority, ticket.Priority);
            // Ask is enabled only while idle, with dispatch rights, an existing source and at
            // least one repository, the same conditions OpenPreview checks.
            AskButton.IsEnabled = enabled && capabilities.DispatchWork && !ticket.SourceDeleted && capabilities.Repositories.Length != 0;
        }
        else { TicketDetail.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed; TicketMetadata.Text = TicketDescription.Text = TicketNotes.Text = ""; }
        AskButton.Visibility = capabilities.DispatchWork ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
        SendButton.IsEnabled = enabled && capabilities.DispatchWork;
        // Drops an open preview if dispatch rights are withdrawn or the selected ticket's source
        // is deleted.
        if (!capabilities.DispatchWork || state.SelectedTicket?.SourceDeleted == true) ClearPreview();

        WorkScope.Text = workTicketId is null ? "Work for all tickets" : "Work linked to ticket " + workTicketId;
        var jobs = state.Jobs.Select(j => new JobRow(j.Id, StatusLabel(j), $"{j.Id} · {j.Snapshot.Repository} · {j.CreatedAt.ToLocalTime():g}")).ToArray();
        JobList.ItemsSource = jobs; JobList.SelectedItem = jobs.FirstOrDefault(r => r.Id == state.SelectedJob?.Id);
        ShowJob(capabilities, enabled);
        DevicesPanel.Visibility = capabilities.ManageDevices ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
        RefreshDevicesButton.IsEnabled = PairButton.IsEnabled = RevokeButton.IsEnabled = enabled && capabilities.ManageDevices;
        // Device selection lives only in the list, so its id is captured before the rebuild and
        // restored after.
        string? selectedDevice = (DeviceList.SelectedItem as DeviceRow)?.Id;
        var devices = state.Devices.Select(d => new DeviceRow(d.Id, $"{d.Name} · {(d.Active ? "Paired" : "Revoked")} · Last contact: {d.LastSeenAt?.ToLocalTime().ToString("g") ?? "Never"}")).ToArray();
        DeviceList.ItemsSource = devices; DeviceList.SelectedItem = devices.FirstOrDefault(r => r.Id == selectedDevice);
        PairingCode.Password = state.PairingOffer?.Code ?? "";
        // The box holding the pairing code is enabled only while an offer exists.
        PairingCode.IsEnabled = state.PairingOffer is not null;
        PairingExpiry.Text = state.PairingOffer is { } offer ? $"Expires {offer.ExpiresAt.ToLocalTime():g}. Reveal only to enroll your trusted computer." : "";
        rendering = false;
    }
    /// <summary>
    /// Fills the job pane from the workspace's selected job, or blanks and collapses it. Cancel is
    /// offered while the job is queued, waiting, running or needs input and no cancel was
    /// requested; review needs a result, status result_ready and no pending cancel.
    /// </summary>
    private void ShowJob(AdminCapabilities capabilities, bool enabled)
    {
        JobDetail.Visibility = state.SelectedJob is null ? Microsoft.UI.Xaml.Visibility.Collapsed : Microsoft.UI.Xaml.Visibility.Visible;
        if (state.SelectedJob is not { } job)
        { JobMetadata.Text = JobSnapshot.Text = JobMessage.Text = ResultSummary.Text = ResultTests.Text = ResultChecks.Text = ResultPatch.Text = ResultBinding.Text = ReviewText.Text = ""; ResultPanel.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed; return; }
        JobMetadata.Text = $"{StatusLabel(job)} · {job.Id}\nTicket {job.TicketId} · Repository {job.Snapshot.Repository}\nExact base {job.Snapshot.BaseCommit}\nSession {job.Snapshot.SessionId ?? job.Id} · Parent {job.Snapshot.ParentWorkId ?? "None"}\nSnapshot {job.SnapshotHash} · Generation {job.LeaseGeneration}";
        JobSnapshot.Text = $"Mode: {job.Snapshot.Mode}\nInstruction:\n{job.Snapshot.Instruction}\n\nReport excerpt:\n{job.Snapshot.ReportExcerpt}\n\nDiagnostics:\n{job.Snapshot.Diagnostics}\n\nAcceptance checks:\n{job.Snapshot.AcceptanceCriteria}";
        JobMessage.Text = job.Message ?? "";
        CancelButton.Visibility = FollowUpButton.Visibility = capabilities.DispatchWork ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
        CancelButton.IsEnabled = enabled && !job.CancelRequested && (job.Status is "queued" or "waiting_for_computer" or "running" or "needs_input");
        FollowUpButton.IsEnabled = enabled && capabilities.DispatchWork && !job.CancelRequested && job.Status is "needs_input" or "result_ready" or "failed";
        ResultPanel.Visibility = job.Result is null ? Microsoft.UI.Xaml.Visibility.Collapsed : Microsoft.UI.Xaml.Visibility.Visible;
        ResultSummary.Text = job.Result?.Summary ?? "";
        ResultTests.Text = job.Result is null ? "" : string.IsNullOrWhiteSpace(job.Result.TestsRun) ? "No tests reported." : job.Result.TestsRun;
        ResultChecks.Text = job.Result is null ? "" : string.IsNullOrWhiteSpace(job.Result.ChecksNeeded) ? "No additional checks reported." : job.Result.ChecksNeeded;
        ResultPatch.Text = job.Result?.Patch ?? "";
        ResultBinding.Text = job.Result is { } resultBinding
            ? $"Result base: {resultBinding.BaseCommit}\nSnapshot hash: {resultBinding.SnapshotHash}\nExact patch SHA-256: {resultBinding.PatchHash}" : "";
        // The review line pairs the verdict with the patch hash it was recorded for.
        ReviewText.Text = job.Review is null ? "This exact result has not been reviewed." : "Review: " + job.Review + " · Patch " + job.ReviewedPatchHash;
        AcceptButton.Visibility = RejectButton.Visibility = capabilities.ReviewWork ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
        AcceptButton.IsEnabled = RejectButton.IsEnabled = enabled && capabilities.ReviewWork && job.Result is not null && !job.CancelRequested && job.Status == "result_ready";
    }
    /// <summary>
    /// Order matters: "cancelled" is checked first, then any job with a cancel request shows as
    /// awaiting confirmation whatever its status, then the known statuses; unknown ones fall back
    /// to the status with underscores replaced, so "some_state" becomes "some state".
    /// </summary>
    internal static string StatusLabel(AdminWorkJob job) => job.Status switch
    {
        "cancelled" => "Cancelled",
        _ when job.CancelRequested => "Cancel requested — waiting for computer confirmation",
        "waiting_for_computer" => "Waiting for computer",
        "queued" => "Queued — waiting for computer to claim",
        "running" => "Running",
        "needs_input" => "Needs your input",
        "result_ready" => "Result ready",
        "failed" => "Failed",
        "interrupted" => "Interrupted",
        _ => job.Status.Replace('_', ' '),
    };
    /// <summary>
    /// Row records bound to the lists; the selection handlers read Id from them.
    /// </summary>
    private sealed record TicketRow(string Id, string Label, string Excerpt);
    private sealed record JobRow(string Id, string Label, string Detail);
    private sealed record DeviceRow(string Id, string Label);
}
