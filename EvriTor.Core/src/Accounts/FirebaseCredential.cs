/*
 * Holds Firebase client settings and a signed-in credential whose ToString shows no tokens.
 */
namespace EvriTor.Core.Accounts;

public sealed record FirebaseClientConfiguration(string ProjectId, string ApiKey);

public sealed record FirebaseCredential(
    string Uid, string IdToken, string RefreshToken, DateTimeOffset ExpiresAt)
{
    public override string ToString() => "FirebaseCredential (protected)";
}
