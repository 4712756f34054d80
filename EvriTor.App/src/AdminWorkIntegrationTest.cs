/*
 * Drives one admin work page end to end against an in-memory service and fails at the first broken
 * expectation. RunAsync first confirms that the shell grants no admin access. It then builds a
 * workspace over the Fixture, binds and checks access, hosts a page in the frame and steps through
 * search, preview, dispatch, cancel, review, follow-up and pairing by setting controls and
 * invoking buttons. Fixture records what the page sends (filters, drafts, reviews, send count) so
 * the checks can compare it with the edited controls. Read-only and dispatch-only fixtures then
 * cover capability gating, and result.json is written only after every check has passed.
 */
using System.Text.Json;
using EvriTor.App.Views;
using EvriTor.Contracts;
using EvriTor.Core.AdminWork;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using AdminWorkPage = EvriTor.App.Views.AdminWorkPage;

namespace EvriTor.App;

internal static class AdminWorkIntegrationTest
{
    /// <summary>
    /// Each step waits a fixed delay after changing a control, giving the page's async handlers
    /// time to update other controls before they are read.
    /// </summary>
    public static async Task RunAsync(MainWindow window, Frame frame, string directory)
    {
        ToggleButton adminTab = (ToggleButton)((FrameworkElement)window.Content).FindName("AdminTab");
        Check(adminTab.Visibility != Visibility.Visible && !window.Admin.Allowed && !window.AdminWork.HasAccess, "Smoke session gained admin capability.");
        object currentContent = frame.Content;
        // Calling every admin entry point without access must leave the frame showing the same
        // object, so reference equality is the test.
        window.OpenAdmin(); window.OpenAdminTickets(); window.OpenAdminWork(); window.OpenAdminAnalytics("users");
        Check(ReferenceEquals(currentContent, frame.Content), "Unauthorized shell navigation opened private content.");
        Fixture fixture = new(readOnly: false, manageDevices: true);
        using AdminWorkWorkspace workspace = new(fixture);
        // Bind and CheckAccessAsync run before the page is built; the fixture returns capabilities
        // for whatever owner string is passed.
        workspace.Bind("fixture-admin"); await workspace.CheckAccessAsync();
        AdminWorkPage page = new(window, workspace, "tickets", fixture: true);
        frame.Content = page; await Task.Delay(250);
        // ActualWidth above zero shows that layout ran; one list item matches the single ticket
        // that TicketsAsync always returns.
        Check(page.ActualWidth > 0 && Control<ListView>(page, "TicketList").Items.Count == 1, "Native tickets did not render.");
        Check(Control<Button>(page, "UsageButton").Visibility != Visibility.Visible, "Work-only fixture exposed analytics.");
        Check(Control<TextBlock>(page, "HistoryNote").Text.Contains("incomplete"), "Incomplete history coverage was hidden.");
        Control<TextBox>(page, "SearchBox").Text = "Synthetic";
        Control<ComboBox>(page, "CategoryFilter").SelectedIndex = 1; Control<ComboBox>(page, "StatusFilter").SelectedIndex = 1;
        Control<ComboBox>(page, "SourceFilter").SelectedIndex = 1; Control<TextBox>(page, "AppVersionFilter").Text = "0.9.0";
        Invoke(Control<Button>(page, "SearchButton")); await Task.Delay(50);
        var filter = fixture.Filter;
        // The positional pattern matches the tuple captured by TicketsAsync in order: query,
        // category, status, source, app version.
        Check(filter is ("Synthetic", "bug", "open", "current_app", "0.9.0"), "Ticket source/version filters did not reach the query.");
        Control<ListView>(page, "TicketList").SelectedIndex = 0; await Task.Delay(50);
        Check(Control<TextBlock>(page, "TicketDescription").Text.Contains("Synthetic report"), "Ticket selection did not load details.");
        Check(fixture.Sends == 0, "Selecting a ticket sent work.");
        Invoke(Control<Button>(page, "AskButton"));
        // Asking must only open the editable preview; Sends staying at 0 shows that nothing was
        // dispatched.
        Check(Control<StackPanel>(page, "PreviewPanel").Visibility == Visibility.Visible && fixture.Sends == 0, "Preview sent automatically.");
        Check(!((ComboBoxItem)Control<ComboBox>(page, "ModeBox").Items[1]).IsEnabled, "Unverified patch preparation was enabled by default.");
        // The ticket description holds contact text, and the default preview must not copy it into
        // the report box.
        Check(!Control<TextBox>(page, "ReportBox").Text.Contains("reporter@example.com"), "Contact text was not redacted in default preview.");
        Control<TextBox>(page, "InstructionBox").Text = "Edited synthetic instruction";
        Control<TextBox>(page, "ReportBox").Text = "Approved synthetic excerpt";
        Control<TextBox>(page, "AcceptanceBox").Text = "Run the synthetic check";
        // The screenshot captures the edited preview before it is sent.
        await SmokeTest.SaveScreenshotAsync((FrameworkElement)window.Content, Path.Combine(directory, "admin-work-preview.png"));
        Invoke(Control<Button>(page, "SendButton")); await Task.Delay(100);
        // The sent draft must carry the edited text and the same base string the fixture
        // advertises for its repositories.
        Check(fixture.Sends == 1 && fixture.Sent?.Instruction == "Edited synthetic instruction" && fixture.Sent.ReportExcerpt == "Approved synthetic excerpt" && fixture.Sent.ExpectedBaseCommit == Fixture.Base, "Dispatch did not match edited preview and exact base.");
        // WorkAsync lists Waiting and Ready until a follow-up exists, so two items are expected
        // here.
        Check(Control<ListView>(page, "JobList").Items.Count == 2, "Work list missing.");
        Control<ListView>(page, "JobList").SelectedIndex = 0; await Task.Delay(50);
        Check(Control<TextBlock>(page, "JobMetadata").Text.Contains("waiting for computer"), "Offline job described incorrectly.");
        Invoke(Control<Button>(page, "CancelButton")); await Task.Delay(50);
        // CancelAsync returns the waiting job as running with CancelRequested set, which the page
        // must show as a pending request.
        Check(Control<TextBlock>(page, "JobMetadata").Text.Contains("Cancel requested"), "Running cancellation lost acknowledgment boundary.");
        Control<ListView>(page, "JobList").SelectedIndex = 1; await Task.Delay(50);
        // Index 1 is Ready, whose result record supplies these three exact strings.
        Check(Control<TextBlock>(page, "ResultSummary").Text == "Synthetic result" && Control<TextBlock>(page, "ResultTests").Text == "Synthetic check passed" && Control<TextBlock>(page, "ResultChecks").Text == "Windows native verification still needed", "Result evidence was incomplete.");
        Invoke(Control<Button>(page, "AcceptButton")); await Task.Delay(50);
        // PatchHash is computed once from Patch, so the review must echo that same hash.
        Check(fixture.Reviewed?.Decision == "accepted" && fixture.Reviewed.PatchHash == Fixture.PatchHash, "Review did not bind the exact patch.");
        await SmokeTest.SaveScreenshotAsync((FrameworkElement)window.Content, Path.Combine(directory, "admin-work-result.png"));
        Invoke(Control<Button>(page, "FollowUpButton")); await Task.Delay(50);
        // Follow-up must open a preview that names its parent job and session; Sends still at 1
        // shows it waits for approval.
        Check(fixture.Sends == 1 && Control<TextBlock>(page, "PreviewLink").Text.Contains("fixture-ready") && Control<TextBlock>(page, "PreviewLink").Text.Contains("fixture-session"), "Follow-up lost its visible parent/session or sent before approval.");
        Check(Control<TextBox>(page, "DiagnosticsBox").Text.Contains("Synthetic result"), "Prior context was omitted from the editable follow-up preview.");
        Control<TextBox>(page, "InstructionBox").Text = "Approved synthetic follow-up";
        Invoke(Control<Button>(page, "SendButton")); await Task.Delay(100);
        // A draft with a ParentWorkId makes the fixture store a third job, so the list now holds
        // three.
        Check(fixture.Sends == 2 && fixture.Sent?.ParentWorkId == "fixture-ready" && fixture.Sent.Instruction == "Approved synthetic follow-up", "Follow-up did not preserve the approved parent binding.");
        Control<ListView>(page, "JobList").SelectedIndex = 2; await Task.Delay(50);
        // Index 2 is that stored follow-up, whose snapshot carries the parent id and the fixture
        // session.
        Check(workspace.SelectedJob?.Snapshot.ParentWorkId == "fixture-ready" && workspace.SelectedJob.Snapshot.SessionId == "fixture-session" && Control<TextBlock>(page, "JobMetadata").Text.Contains("fixture-session"), "Follow-up did not preserve the work session.");
        Control<Expander>(page, "DevicesPanel").IsExpanded = true;
        Invoke(Control<Button>(page, "PairButton")); await Task.Delay(50);
        // PairingAsync returns this code, and it must appear in the password box.
        Check(Control<PasswordBox>(page, "PairingCode").Password == "fixture-single-use", "Pairing code did not use protected control.");
        window.OpenHome(); await Task.Delay(100);
        // Leaving the page must clear every private collection and selection held by the
        // workspace.
        Check(workspace.Tickets.Length == 0 && workspace.Jobs.Length == 0 && workspace.Devices.Length == 0 && workspace.SelectedTicket is null && workspace.SelectedJob is null && workspace.PairingOffer is null, "Private workspace survived navigation.");
        Check(Control<ListView>(page, "TicketList").ItemsSource is null && Control<ListView>(page, "JobList").ItemsSource is null && Control<PasswordBox>(page, "PairingCode").Password.Length == 0 && Control<TextBox>(page, "ReportBox").Text.Length == 0 && Control<TextBlock>(page, "ResultPatch").Text.Length == 0, "Private native controls survived unload.");
        using AdminWorkWorkspace readOnly = new(new Fixture(readOnly: true));
        readOnly.Bind("fixture-admin"); await readOnly.CheckAccessAsync();
        AdminWorkPage readOnlyPage = new(window, readOnly, "tickets", fixture: true);
        frame.Content = readOnlyPage; await Task.Delay(100);
        Control<ListView>(readOnlyPage, "TicketList").SelectedIndex = 0; await Task.Delay(50);
        // The read-only fixture turns off every capability flag after the first, so creation, ask
        // and triage controls must stay hidden.
        Check(Control<Expander>(readOnlyPage, "CreatePanel").Visibility != Visibility.Visible && Control<Button>(readOnlyPage, "AskButton").Visibility != Visibility.Visible && Control<StackPanel>(readOnlyPage, "TriagePanel").Visibility != Visibility.Visible, "Read-only capability exposed mutation controls.");
        await readOnlyPage.SelectAsync("work");
        Check(Control<Expander>(readOnlyPage, "DevicesPanel").Visibility != Visibility.Visible, "Read-only account exposed enrollment.");
        // Binding null stands for losing access; the page must drop its ticket source and hide the
        // work panel at once.
        readOnly.Bind(null); Check(Control<ListView>(readOnlyPage, "TicketList").ItemsSource is null && Control<StackPanel>(readOnlyPage, "WorkPanel").Visibility != Visibility.Visible, "Access loss retained private content.");
        window.OpenHome(); await Task.Delay(50);
        using AdminWorkWorkspace dispatchOnly = new(new Fixture(readOnly: false, manageDevices: false));
        dispatchOnly.Bind("fixture-admin"); await dispatchOnly.CheckAccessAsync();
        AdminWorkPage dispatchPage = new(window, dispatchOnly, "tickets", fixture: true);
        frame.Content = dispatchPage; await Task.Delay(100);
        Control<ListView>(dispatchPage, "TicketList").SelectedIndex = 0; await Task.Delay(50);
        Check(Control<Button>(dispatchPage, "AskButton").Visibility == Visibility.Visible, "Dispatch capability was hidden.");
        await dispatchPage.SelectAsync("work");
        Check(Control<Expander>(dispatchPage, "DevicesPanel").Visibility != Visibility.Visible, "Dispatch capability granted device management.");
        window.OpenHome(); await Task.Delay(50);
        Check(adminTab.Visibility != Visibility.Visible && !window.Admin.Allowed && !window.AdminWork.HasAccess, "Fixture leaked shell access.");
        // Every flag is a literal; reaching this line is what shows the steps passed.
        await File.WriteAllTextAsync(Path.Combine(directory, "result.json"), JsonSerializer.Serialize(new { Fixture = true, AdminHidden = true, Search = true, Filters = true, Preview = true, Dispatch = true, Cancel = true, Review = true, Followup = true, Device = true, Readonly = true, Accesslost = true, Unload = true, Unsaved = false }));
    }
    /// <summary>
    /// FindName by element name; an unknown name casts null to T, so the failure surfaces when the
    /// caller uses the result.
    /// </summary>
    private static T Control<T>(FrameworkElement page, string name) where T : FrameworkElement => (T)page.FindName(name);
    /// <summary>
    /// Clicks through the button's automation peer, the path accessibility tools use, so the page's
    /// own click handling runs.
    /// </summary>
    private static void Invoke(Button button) => ((IInvokeProvider)new ButtonAutomationPeer(button).GetPattern(PatternInterface.Invoke)).Invoke();
    /// <summary>
    /// Throwing stops the run at the first failed expectation with its message.
    /// </summary>
    private static void Check(bool value, string message) { if (!value) throw new InvalidOperationException(message); }
    /// <summary>
    /// In-memory IAdminWorkService whose mutating calls return canned records and keep the last
    /// request for the checks.
    /// </summary>
    private sealed class Fixture(bool readOnly = false, bool manageDevices = true) : IAdminWorkService
    {
        internal const string Base = "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa";
        internal const string Patch = "diff --git a/example.txt b/example.txt\n+synthetic change";
        /// <summary>
        /// Hashed with the same AdminWorkHash helper the page uses, so the review check compares
        /// like with like.
        /// </summary>
        internal static readonly string PatchHash = AdminWorkHash.Patch(Patch);
        /// <summary>
        /// TicketsAsync and TicketAsync ignore their filters and id and always return this one
        /// ticket.
        /// </summary>
        private readonly AdminTicket ticket = new("fixture-ticket", "current_app", "bug", "Synthetic report from reporter@example.com: preview this report safely.", "0.9.0", DateTimeOffset.UtcNow, "open", "normal", 1, [], false, 1, 1, null, null, null, null, false);
        private readonly WorkSnapshot snapshot = new("investigate", "app", Base, "Synthetic instruction", "Synthetic excerpt", "", "Explain findings", null, "fixture-session");
        /// <summary>
        /// Expression-bodied, so each read builds a new job with a fresh timestamp rather than
        /// sharing one instance.
        /// </summary>
        private AdminWorkJob Waiting => new("fixture-waiting", ticket.Id, snapshot, AdminWorkHash.Snapshot(snapshot), "queued", DateTimeOffset.UtcNow, 1, 0, false, null, null, null, null);
        /// <summary>
        /// Only this job carries a result record, which holds the base, snapshot hash, patch, patch
        /// hash and the three evidence strings.
        /// </summary>
        private AdminWorkJob Ready => new("fixture-ready", ticket.Id, snapshot, AdminWorkHash.Snapshot(snapshot), "result_ready", DateTimeOffset.UtcNow, 2, 1, false, new(Base, AdminWorkHash.Snapshot(snapshot), Patch, PatchHash, "Synthetic result", "Synthetic check passed", "Windows native verification still needed"), null, null, null);
        /// <summary>
        /// Stays null until SendAsync receives a draft with a parent, and then WorkAsync and
        /// JobAsync start returning it.
        /// </summary>
        private AdminWorkJob? followUp;
        public (string? Query, string? Category, string? Status, string? Source, string? AppVersion) Filter { get; private set; }
        public int Sends { get; private set; }
        public WorkDraft? Sent { get; private set; }
        public ReviewAdminWork? Reviewed { get; private set; }
        /// <summary>
        /// The devices flag is true only when the fixture is writable and manageDevices is set; two
        /// repositories share the same base.
        /// </summary>
        public Task<AdminCapabilities> CapabilitiesAsync(string owner, CancellationToken token = default) => Task.FromResult(new AdminCapabilities(owner, true, !readOnly, !readOnly, !readOnly, [new("app", "EvriTor App", Base), new("site", "EvriTor Website", Base)], !readOnly && manageDevices, false));
        public Task<AdminTicketPage> TicketsAsync(string owner, string? query, string? category, string? status, string? cursor, string? source = "all", string? appVersion = "", CancellationToken token = default) { Filter = (query, category, status, source, appVersion); return Task.FromResult(new AdminTicketPage([ticket], null, false)); }
        public Task<AdminTicket> TicketAsync(string owner, string id, CancellationToken token = default) => Task.FromResult(ticket);
        public Task<AdminTicket> CreateTicketAsync(string owner, CreateAdminTicket request, CancellationToken token = default) => Task.FromResult(ticket with { Description = request.Description });
        public Task<AdminTicket> UpdateTicketAsync(string owner, string id, UpdateAdminTicket request, CancellationToken token = default) => Task.FromResult(ticket with { Status = request.Status, Priority = request.Priority, Revision = 2 });
        public Task<AdminTicket> AddNoteAsync(string owner, string id, AddAdminNote request, CancellationToken token = default) => Task.FromResult(ticket with { Notes = [new("fixture-note", request.Text, owner, DateTimeOffset.UtcNow)], Revision = 2 });
        public Task<Contracts.AdminWorkPage> WorkAsync(string owner, string ticketId, string? cursor, CancellationToken token = default) => Task.FromResult(new Contracts.AdminWorkPage(followUp is null ? [Waiting, Ready] : [Waiting, Ready, followUp], null));
        /// <summary>
        /// Any id other than the ready or follow-up id falls back to the waiting job.
        /// </summary>
        public Task<AdminWorkJob> JobAsync(string owner, string id, CancellationToken token = default) => Task.FromResult(id == "fixture-ready" ? Ready : id == "fixture-followup" ? followUp! : Waiting);
        /// <summary>
        /// Every call counts a send and stores the draft; a parented draft is copied into a new
        /// queued snapshot under the fixture session, otherwise the waiting job is returned.
        /// </summary>
        public Task<AdminWorkJob> SendAsync(string owner, SubmitWork request, CancellationToken token = default) { Sends++; Sent = request.Draft; if (request.Draft.ParentWorkId is not null) { WorkDraft draft = request.Draft; WorkSnapshot next = new(draft.Mode, draft.Repository, draft.ExpectedBaseCommit, draft.Instruction, draft.ReportExcerpt, draft.Diagnostics, draft.AcceptanceCriteria, draft.ParentWorkId, "fixture-session"); followUp = new("fixture-followup", ticket.Id, next, AdminWorkHash.Snapshot(next), "queued", DateTimeOffset.UtcNow, 1, 0, false, null, null, null, null); return Task.FromResult(followUp); } return Task.FromResult(Waiting); }
        public Task<AdminWorkJob> CancelAsync(string owner, string id, CancelAdminWork request, CancellationToken token = default) => Task.FromResult(Waiting with { Status = "running", CancelRequested = true, Revision = 2 });
        /// <summary>
        /// Keeps the request and returns the ready job marked with the given decision and hash at
        /// revision 3.
        /// </summary>
        public Task<AdminWorkJob> ReviewAsync(string owner, string id, ReviewAdminWork request, CancellationToken token = default) { Reviewed = request; return Task.FromResult(Ready with { Review = request.Decision, ReviewedPatchHash = request.PatchHash, Revision = 3 }); }
        public Task<AdminWorkerDevice[]> DevicesAsync(string owner, CancellationToken token = default) => Task.FromResult(new AdminWorkerDevice[] { new("fixture-device", "Synthetic development computer", true, DateTimeOffset.UtcNow.AddHours(-2)) });
        /// <summary>
        /// The offer expires five minutes after each call, and the same code is returned every
        /// time.
        /// </summary>
        public Task<WorkerPairingOffer> PairingAsync(string owner, CancellationToken token = default) => Task.FromResult(new WorkerPairingOffer("fixture-single-use", DateTimeOffset.UtcNow.AddMinutes(5)));
        /// <summary>
        /// Revocation completes with no effect.
        /// </summary>
        public Task RevokeAsync(string owner, string id, CancellationToken token = default) => Task.CompletedTask;
    }
}
