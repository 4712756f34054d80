/*
 * Defines an immutable record of four strings: account id, display name, email and status.
 */
namespace EvriTor.Contracts;

public sealed record AdminFeatureRequester(
    string AccountId,
    string DisplayName,
    string Email,
    string Status);
