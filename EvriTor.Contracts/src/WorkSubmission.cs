using System.Buffers;
using System.Security.Cryptography;
using System.Text.Json;

namespace EvriTor.Contracts;

/// <summary>Operator-authored work intent; it contains the current ticket revision for stale-submit detection.</summary>
public sealed record WorkDraft(string TicketId, long TicketRevision, string Mode, string Repository, string ExpectedBaseCommit, string Instruction, string ReportExcerpt, string Diagnostics, string AcceptanceCriteria, string? ParentWorkId = null);
/// <summary>Command entering the durable work lifecycle.</summary>
public sealed record SubmitWork(string RequestId, WorkDraft Draft);
/// <summary>The exact immutable instruction transported to the Worker and persisted for replay.</summary>
public sealed record WorkSnapshot(string Mode, string Repository, string BaseCommit, string Instruction, string ReportExcerpt, string Diagnostics, string AcceptanceCriteria, string? ParentWorkId = null, string? SessionId = null);
/// <summary>Worker-produced patch information; applying it to Git remains outside this bounded context.</summary>
public sealed record WorkResult(string BaseCommit, string SnapshotHash, string Patch, string PatchHash, string Summary, string TestsRun, string ChecksNeeded);
