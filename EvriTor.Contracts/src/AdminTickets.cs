/*
 * Defines the data records for admin support tickets: a ticket with its notes and occurrence
 * counts, a page of tickets with a cursor, and the request bodies to create a ticket, change its
 * status and priority, or add a note.
 */
using System.Collections.Frozen;
using System.Text.Json.Serialization;

namespace EvriTor.Contracts;

/// <summary>
/// When the optional values are omitted, a ticket counts one occurrence and one affected user.
/// </summary>
public sealed record AdminTicket(
    string Id,
    string Source,
    string Category,
    string Description,
    string AppVersion,
    DateTimeOffset CreatedAt,
    string Status,
    string Priority,
    long Revision,
    AdminNote[] Notes,
    bool SourceDeleted = false,
    long Occurrences = 1,
    int AffectedUsers = 1,
    DateTimeOffset? LastSeenAt = null,
    string? Area = null,
    string? ErrorCode = null,
    string? FixedInVersion = null,
    bool IsTest = false);

public sealed record AdminTicketPage(
    AdminTicket[] Items,
    string? NextCursor,
    bool HistoryComplete = true);

public sealed record CreateAdminTicket(
    string Category,
    string Description,
    string AppVersion);

/// <summary>
/// Both this and the note request carry the ticket's expected revision and a mutation id with the
/// change.
/// </summary>
public sealed record UpdateAdminTicket(
    string Status,
    string Priority,
    long ExpectedRevision,
    string MutationId,
    string? FixedInVersion = null);

public sealed record AddAdminNote(
    string Text,
    long ExpectedRevision,
    string MutationId);
