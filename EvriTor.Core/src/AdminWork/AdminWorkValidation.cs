/*
 * Holds the fixed category, status and priority lists and the checks shared by the client and
 * preview code. The checks on caller input (Text, Category, Status, Priority, Filter, Draft) throw
 * ArgumentException with a user-facing message. The checks on server data (Capabilities, Ticket,
 * Job) throw the client's "response" error instead.
 */
using System.Text.RegularExpressions;
using EvriTor.Contracts;

namespace EvriTor.Core.AdminWork;

public static class AdminWorkValidation
{
    public static readonly string[] Categories = { "bug", "feature", "support", "other" };
    public static readonly string[] Statuses = { "open", "investigating", "in_progress", "needs_information", "ready_for_review", "resolved" };
    public static readonly string[] Priorities = { "low", "normal", "high", "urgent" };

    /// <summary>
    /// Allows 1 to 240 letters, digits, underscores or hyphens, which makes an id usable directly
    /// as a URL path segment.
    /// </summary>
    public static bool SafeId(string? id) => id is not null && Regex.IsMatch(id, "^[A-Za-z0-9_-]{1,240}$");
    public static void Text(string? text, int max, bool required = false)
    {
        // Null always fails, even when the text is not required. The required flag only adds the
        // blank check, so "" passes Text(s, 200) but fails with required. Tab, newline and
        // carriage return are the only control characters allowed.
        if (text is null || text.Length > max || (required && string.IsNullOrWhiteSpace(text))
            || text.Any(c => char.IsControl(c) && c is not '\t' and not '\n' and not '\r')) throw new ArgumentException("Check the text and its length.");
    }
    public static void Category(string category) { if (!Categories.Contains(category)) throw new ArgumentException("Choose a valid category."); }
    public static void Status(string status) { if (!Statuses.Contains(status)) throw new ArgumentException("Choose a valid status."); }
    public static void Priority(string priority) { if (!Priorities.Contains(priority)) throw new ArgumentException("Choose a valid priority."); }
    public static void Filter(string query, string category, string status)
    {
        // "all" acts as a wildcard that skips the category or status check.
        Text(query, 200); if (category != "all") Category(category); if (status != "all") Status(status);
    }
    public static void Capabilities(AdminCapabilities capabilities)
    {
        // Allows at most two repositories, each with a distinct id of "app" or "site", a 40-hex
        // base commit and a name of 1 to 80 characters. Any manage, dispatch, review or device
        // right without ViewTickets makes the record invalid.
        if (capabilities.Repositories is null || capabilities.Repositories.Length > 2
            || capabilities.Repositories.Select(repository => repository?.Id).Distinct().Count() != capabilities.Repositories.Length
            || capabilities.Repositories.Any(repository => repository is null || repository.Id is not "app" and not "site"
                || !Hash(repository.BaseCommit, 40) || string.IsNullOrWhiteSpace(repository.Name) || repository.Name.Length > 80)
            || (!capabilities.ViewTickets && (capabilities.ManageTickets || capabilities.DispatchWork || capabilities.ReviewWork || capabilities.ManageDevices)))
            throw AdminWorkClient.Invalid();
    }
    public static void Ticket(AdminTicket ticket)
    {
        // A ticket is rejected if any field is null or over its limit, if its category, status or
        // priority is outside the fixed lists, or if it has more than 100 notes.
        if (ticket is null || !SafeId(ticket.Id) || ticket.Description is null || ticket.Description.Length > 8000
            || ticket.AppVersion is null || ticket.AppVersion.Length > 64 || ticket.Source is null || ticket.Source.Length > 40 || !Categories.Contains(ticket.Category) || !Statuses.Contains(ticket.Status)
            || !Priorities.Contains(ticket.Priority) || ticket.Revision < 0 || ticket.Notes is null || ticket.Notes.Length > 100
            || ticket.Notes.Any(note => note is null || note.Text is null || note.Text.Length > 4000 || note.Actor is null || note.Actor.Length > 128)) throw AdminWorkClient.Invalid();
    }
    public static void Draft(WorkDraft draft)
    {
        // ParentWorkId is optional, but when present it must be a valid id.
        if (draft is null || !SafeId(draft.TicketId) || draft.TicketRevision < 0 || draft.Mode is not ("investigate" or "prepare_patch") || draft.Repository is not ("app" or "site")
            || !Hash(draft.ExpectedBaseCommit, 40) || (draft.ParentWorkId is not null && !SafeId(draft.ParentWorkId)))
            throw new ArgumentException("Choose a current ticket, repository and work mode.");
        // The instruction and acceptance criteria must have visible text; the report excerpt and
        // diagnostics may be empty but not null.
        Text(draft.Instruction, 4000, required: true); Text(draft.ReportExcerpt, 8000); Text(draft.Diagnostics, 16000); Text(draft.AcceptanceCriteria, 4000, required: true);
    }
    public static void Job(AdminWorkJob job, bool fullResult = true)
    {
        // SnapshotHash must equal AdminWorkHash.Snapshot recomputed over the snapshot, tying the
        // job to exactly that snapshot content.
        if (job is null || !SafeId(job.Id) || !SafeId(job.TicketId) || job.Snapshot is null || !Hash(job.SnapshotHash, 64) || job.SnapshotHash != EvriTor.Contracts.AdminWorkHash.Snapshot(job.Snapshot)
            || !Hash(job.Snapshot.BaseCommit, 40) || job.Snapshot.Mode is not ("investigate" or "prepare_patch") || job.Snapshot.Repository is not ("app" or "site") || job.Revision < 0 || job.LeaseGeneration < 0
            || job.Status is not ("queued" or "failed" or "running" or "needs_input" or "result_ready" or "cancel_requested" or "cancelled")
            || (job.Snapshot.ParentWorkId is not null && !SafeId(job.Snapshot.ParentWorkId)) || (job.Snapshot.SessionId is not null && !SafeId(job.Snapshot.SessionId)) || job.Message?.Length > 1000
            || job.Snapshot.Instruction is null || job.Snapshot.Instruction.Length > 4000 || job.Snapshot.ReportExcerpt is null || job.Snapshot.ReportExcerpt.Length > 8000
            || job.Snapshot.Diagnostics is null || job.Snapshot.Diagnostics.Length > 16000 || job.Snapshot.AcceptanceCriteria is null || job.Snapshot.AcceptanceCriteria.Length > 4000) throw AdminWorkClient.Invalid();
        var result = job.Result;
        // A result must repeat the job's base commit and snapshot hash. The patch hash format is
        // always checked, but it is only recomputed against the patch when fullResult is set,
        // which list pages turn off.
        if (result is not null && (result.BaseCommit != job.Snapshot.BaseCommit || result.SnapshotHash != job.SnapshotHash || result.Patch is null || result.Patch.Length > 2_097_152 || !Hash(result.PatchHash, 64)
            || (fullResult && result.PatchHash != EvriTor.Contracts.AdminWorkHash.Patch(result.Patch)) || result.Summary is null || result.Summary.Length > 12000 || result.TestsRun is null || result.TestsRun.Length > 12000 || result.ChecksNeeded is null || result.ChecksNeeded.Length > 12000)) throw AdminWorkClient.Invalid();
    }
    /// <summary>
    /// Requires exactly the given number of lowercase hex digits: 40 for commits and 64 for
    /// snapshot and patch hashes. Uppercase is rejected.
    /// </summary>
    static bool Hash(string? value, int length) => value is not null && Regex.IsMatch(value, "^[a-f0-9]{" + length + "}$");
}
