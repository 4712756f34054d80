using System.Text.RegularExpressions;
using EvriTor.Contracts;

namespace EvriTor.Core.AdminWork;

public static class AdminWorkValidation
{
    public static readonly string[] Categories = { "bug", "feature", "support", "other" };
    public static readonly string[] Statuses = { "open", "investigating", "in_progress", "needs_information", "ready_for_review", "resolved" };
    public static readonly string[] Priorities = { "low", "normal", "high", "urgent" };

    /// <summary>
    /// Ids are 1 to 240 URL-safe characters, which lets them be placed in paths without escaping.
    /// </summary>
    public static bool SafeId(string? id) => id is not null && Regex.IsMatch(id, "^[A-Za-z0-9_-]{1,240}$");
    public static void Text(string? text, int max, bool required = false)
    {
        // Null always fails, even when not required; tab, line feed and carriage return are the
        // only control characters allowed.
        if (text is null || text.Length > max || (required && string.IsNullOrWhiteSpace(text))
            || text.Any(c => char.IsControl(c) && c is not '\t' and not '\n' and not '\r')) throw new ArgumentException("Check the text and its length.");
    }
    public static void Category(string category) { if (!Categories.Contains(category)) throw new ArgumentException("Choose a valid category."); }
    public static void Status(string status) { if (!Statuses.Contains(status)) throw new ArgumentException("Choose a valid status."); }
    public static void Priority(string priority) { if (!Priorities.Contains(priority)) throw new ArgumentException("Choose a valid priority."); }
    public static void Filter(string query, string category, string status)
    {
        // The query may be empty; "all" bypasses the category and status lists.
        Text(query, 200); if (category != "all") Category(category); if (status != "all") Status(status);
    }
    public static void Capabilities(AdminCapabilities c)
    {
        // At most one "app" and one "site" repository, each with a 40-hex base commit.
        if (c.Repositories is null || c.Repositories.Length > 2
            || c.Repositories.Select(r => r?.Id).Distinct().Count() != c.Repositories.Length
            || c.Repositories.Any(r => r is null || r.Id is not "app" and not "site"
                || !Hash(r.BaseCommit, 40) || string.IsNullOrWhiteSpace(r.Name) || r.Name.Length > 80)
            || (!c.ViewTickets && (c.ManageTickets || c.DispatchWork || c.ReviewWork || c.ManageDevices)))
            throw AdminWorkClient.Invalid();
    }
    public static void Ticket(AdminTicket t)
    {
        if (t is null || !SafeId(t.Id) || t.Description is null || t.Description.Length > 8000
            || t.AppVersion is null || t.AppVersion.Length > 64 || t.Source is null || t.Source.Length > 40 || !Categories.Contains(t.Category) || !Statuses.Contains(t.Status)
            || !Priorities.Contains(t.Priority) || t.Revision < 0 || t.Notes is null || t.Notes.Length > 100
            || t.Notes.Any(n => n is null || n.Text is null || n.Text.Length > 4000 || n.Actor is null || n.Actor.Length > 128)) throw AdminWorkClient.Invalid();
    }
    public static void Draft(WorkDraft d)
    {
        // Ids must be URL-safe, and the base commit must be 40 lowercase hex characters.
        if (d is null || !SafeId(d.TicketId) || d.TicketRevision < 0 || d.Mode is not ("investigate" or "prepare_patch") || d.Repository is not ("app" or "site")
            || !Hash(d.ExpectedBaseCommit, 40) || (d.ParentWorkId is not null && !SafeId(d.ParentWorkId)))
            throw new ArgumentException("Choose a current ticket, repository and work mode.");
        // Excerpt and diagnostics may be empty; instruction and acceptance criteria may not be
        // blank.
        Text(d.Instruction, 4000, required: true); Text(d.ReportExcerpt, 8000); Text(d.Diagnostics, 16000); Text(d.AcceptanceCriteria, 4000, required: true);
    }
    public static void Job(AdminWorkJob j, bool fullResult = true)
    {
        // The snapshot hash is recomputed, so a job whose snapshot was altered after hashing is
        // rejected.
        if (j is null || !SafeId(j.Id) || !SafeId(j.TicketId) || j.Snapshot is null || !Hash(j.SnapshotHash, 64) || j.SnapshotHash != EvriTor.Contracts.AdminWorkHash.Snapshot(j.Snapshot)
            || !Hash(j.Snapshot.BaseCommit, 40) || j.Snapshot.Mode is not ("investigate" or "prepare_patch") || j.Snapshot.Repository is not ("app" or "site") || j.Revision < 0 || j.LeaseGeneration < 0
            || j.Status is not ("queued" or "failed" or "running" or "needs_input" or "result_ready" or "cancel_requested" or "cancelled")
            || (j.Snapshot.ParentWorkId is not null && !SafeId(j.Snapshot.ParentWorkId)) || (j.Snapshot.SessionId is not null && !SafeId(j.Snapshot.SessionId)) || j.Message?.Length > 1000
            || j.Snapshot.Instruction is null || j.Snapshot.Instruction.Length > 4000 || j.Snapshot.ReportExcerpt is null || j.Snapshot.ReportExcerpt.Length > 8000
            || j.Snapshot.Diagnostics is null || j.Snapshot.Diagnostics.Length > 16000 || j.Snapshot.AcceptanceCriteria is null || j.Snapshot.AcceptanceCriteria.Length > 4000) throw AdminWorkClient.Invalid();
        var result = j.Result;
        // A result must belong to the same base commit and snapshot as its job; the patch hash is
        // recomputed only when fullResult is true.
        if (result is not null && (result.BaseCommit != j.Snapshot.BaseCommit || result.SnapshotHash != j.SnapshotHash || result.Patch is null || result.Patch.Length > 2_097_152 || !Hash(result.PatchHash, 64)
            || (fullResult && result.PatchHash != EvriTor.Contracts.AdminWorkHash.Patch(result.Patch)) || result.Summary is null || result.Summary.Length > 12000 || result.TestsRun is null || result.TestsRun.Length > 12000 || result.ChecksNeeded is null || result.ChecksNeeded.Length > 12000)) throw AdminWorkClient.Invalid();
    }
    /// <summary>
    /// Only lowercase hex of the exact length matches; uppercase digests fail.
    /// </summary>
    static bool Hash(string? value, int length) => value is not null && Regex.IsMatch(value, "^[a-f0-9]{" + length + "}$");
}
