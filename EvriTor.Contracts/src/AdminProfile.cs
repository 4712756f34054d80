using System;

namespace EvriTor.Contracts;

/// <summary>
/// One repository an admin account may target; BaseCommit is carried as an opaque string and never
/// checked here.
/// </summary>
public sealed record AdminRepository(string Id, string Name, string BaseCommit);

/// <summary>What the signed-in account is allowed to do, and the repositories
/// it may target.</summary>
public sealed record AdminCapabilities(
    string AccountId,
    bool ViewTickets,
    bool ManageTickets,
    bool DispatchWork,
    bool ReviewWork,
    AdminRepository[] Repositories,
    bool ManageDevices = false,
    bool PreparePatchAvailable = false);

/// <summary>A note with its author and creation time.</summary>
public sealed record AdminNote(
    string Id,
    string Text,
    string Actor,
    DateTimeOffset CreatedAt);
