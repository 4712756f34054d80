/*
 * Records for submitting an app issue and for the receipt returned once it is accepted.
 */
namespace EvriTor.Contracts;

public sealed record SubmitAppIssue(
    string Area,
    string Code,
    string AppVersion,
    bool IsTest = false);

public sealed record AppIssueReceipt(
    string Id,
    string State,
    string TicketId,
    DateTimeOffset AcceptedAt);
