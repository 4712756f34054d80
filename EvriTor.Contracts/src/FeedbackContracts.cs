/*
 * Defines immutable records for rating clips and submitting feedback; a receipt can echo the
 * submitted report, and an error can carry the clip's current rating.
 */
using System;

namespace EvriTor.Contracts;

public sealed record RatingMutation(
	string MutationId,
	long ExpectedRevision,
	int? Stars);

public sealed record ClipRating(
	int? Stars,
	long Revision,
	DateTimeOffset? UpdatedAt);

public sealed record SubmitFeedback(
	string Category,
	string Description,
	string AppVersion,
	bool MayContact = false);

public sealed record FeedbackReceipt(
	string SubmissionId,
	string State,
	DateTimeOffset AcceptedAt,
	SubmitFeedback? Report = null);

/// <summary>
/// CurrentRating defaults to null, so an error that has no rating to report needs only its code.
/// </summary>
public sealed record ApiError(
	string Code,
	ClipRating? CurrentRating = null);
