/*
 * Holds the per-scope state used by editor telemetry, a delivery result record, and a tracker that
 * reports live audio as healthy while chunks keep arriving and being processed. The tracker stores
 * TimeProvider timestamps in fields accessed through Interlocked and Volatile, so reports and
 * queries can come from different threads.
 */
namespace EvriTor.Core.Telemetry;

internal sealed class EditorScope
{
    public EditorScope(TelemetryIdentity account, string? source = null)
    { Id = Guid.NewGuid().ToString("D"); Account = account; Source = source; }
    public string Id { get; }
    public TelemetryIdentity Account { get; }
    public string? Source { get; set; }
    public bool Opened { get; set; }
    public bool TrimRecorded { get; set; }
}

public sealed record TelemetryDelivery(bool Accepted, string? Failure = null);

/// <summary>Whether manual live-audio chunks are flowing into the detector right now.
/// This measures delivery + processing only, never capture permission.</summary>
public sealed class ListeningHealth
{
    private readonly TimeProvider clock;
    private long lastAudio, lastProcessed, firstAudio;
    private int receivedAudio, processedAudio;
    public ListeningHealth(TimeProvider? timeProvider = null) => clock = timeProvider ?? TimeProvider.System;
    public void AudioReceived()
    {
        var now = clock.GetTimestamp();
        // firstAudio is set only before the first chunk is flagged, and nothing resets it.
        if (Volatile.Read(in receivedAudio) == 0) Interlocked.Exchange(ref firstAudio, now);
        Interlocked.Exchange(ref lastAudio, now);
        Volatile.Write(ref receivedAudio, 1);
    }
    public void AudioProcessed()
    { Interlocked.Exchange(ref lastProcessed, clock.GetTimestamp()); Volatile.Write(ref processedAudio, 1); }
    /// <summary>
    /// Healthy requires a chunk within the last 2 seconds and a processed chunk within the last 30.
    /// Until something is processed, the first chunk's time stands in, which gives a 30-second
    /// grace period. Example: with audio arriving from t=0 and nothing processed, the tracker is
    /// healthy at 29 s and unhealthy at 31 s.
    /// </summary>
    public bool IsHealthy =>
        Volatile.Read(in receivedAudio) == 1
        && clock.GetElapsedTime(Interlocked.Read(in lastAudio)) < TimeSpan.FromSeconds(2)
        && clock.GetElapsedTime(Volatile.Read(in processedAudio) == 1
            ? Interlocked.Read(in lastProcessed) : Interlocked.Read(in firstAudio)) < TimeSpan.FromSeconds(30);
}
