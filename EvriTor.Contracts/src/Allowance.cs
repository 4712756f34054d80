/*
 * Holds one snapshot of a usage quota: counts, reset time, availability with its reason, and
 * server clock.
 */
using System;

namespace EvriTor.Contracts;

public sealed record Allowance(
	int Remaining,
	DateTimeOffset ResetsAt,
	bool Available,
	string UnavailableReason,
	int Limit,
	int Used,
	DateTimeOffset ServerTime,
	string AnalysisVersion);
