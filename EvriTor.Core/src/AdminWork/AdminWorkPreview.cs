/*
 * Builds a work draft from a ticket. Redact replaces email addresses, tokens with certain
 * prefixes, and bearer tokens with placeholders. FromTicket redacts every free-text field before
 * building the WorkDraft and checking it with AdminWorkValidation.Draft.
 */
using System.Text.RegularExpressions;
using EvriTor.Contracts;

namespace EvriTor.Core.AdminWork;

public static class AdminWorkPreview
{
    public static string Redact(string text)
    {
        text = Regex.Replace(text, @"\b[A-Z0-9._%+-]+@[A-Z0-9.-]+\.[A-Z]{2,}\b", "[email removed]",
            RegexOptions.IgnoreCase);
        text = Regex.Replace(text, @"\b(?:sk-(?:proj-)?|gh[pousr]_|github_pat_|AIza)[A-Za-z0-9_-]{12,}\b",
            "[credential removed]", RegexOptions.IgnoreCase);
        return Regex.Replace(text, @"\bBearer\s+[A-Za-z0-9._~+/-]{12,}=*", "Bearer [credential removed]",
            RegexOptions.IgnoreCase);
    }
    public static WorkDraft FromTicket(AdminTicket ticket, AdminRepository repository,
        string mode, string instruction, string diagnostics, string acceptance)
    {
        if (ticket.SourceDeleted)
            throw new ArgumentException("This source report was deleted.");
        // Only the four text fields are redacted; ids, revision, mode and commit are copied as
        // given, and ParentWorkId is left null.
        var draft = new WorkDraft(ticket.Id, ticket.Revision, mode, repository.Id,
            repository.BaseCommit, Redact(instruction), Redact(ticket.Description),
            Redact(diagnostics), Redact(acceptance), null);
        AdminWorkValidation.Draft(draft);
        return draft;
    }
}
