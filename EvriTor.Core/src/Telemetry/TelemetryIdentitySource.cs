/*
 * Holds the current telemetry identity for any thread to read, and builds test identities for
 * local development from a GUID string.
 */
namespace EvriTor.Core.Telemetry;

public sealed record TelemetryIdentity(string AccountId, bool IsTest)
{
    /// <summary>
    /// Only a string that parses as a GUID gives an identity: "local-dev-" plus the GUID as 32 hex
    /// digits, marked as test. Any other string gives null.
    /// </summary>
    public static TelemetryIdentity? ForDevelopment(string stableId) => Guid.TryParse(stableId, out var guid) ? new TelemetryIdentity($"local-dev-{guid:N}", true) : null;
}

public sealed class TelemetryIdentitySource : ITelemetryIdentitySource
{
    private TelemetryIdentity? current;
    public TelemetryIdentity? Current => Volatile.Read(ref current);
    public void Set(TelemetryIdentity? identity) => Volatile.Write(ref current, identity);
}
