/*
 * Drives ListeningHealth with a controllable clock to check two things: healthy needs recent
 * audio, and once a startup grace of 30 seconds has passed, it also needs recent processing.
 */
using EvriTor.Core.Telemetry;

namespace EvriTor.Tests.Services;

public sealed class ListeningHealthTests
{
    [Fact]
    public void ListeningIsHealthyWhileAudioArrivesAndIsProcessedAfterAStartupGrace()
    {
        var clock = new TestClock(DateTimeOffset.UnixEpoch);
        var health = new ListeningHealth(clock);
        // Advances the clock one second at a time and delivers audio each second, so only the
        // processing rule can make the result false.
        bool HealthyAfter(int seconds)
        {
            for (var second = 0; second < seconds; second++) { clock.Advance(1); health.AudioReceived(); }
            return health.IsHealthy;
        }
        Assert.False(health.IsHealthy);
        health.AudioReceived();
        Assert.True(health.IsHealthy);
        clock.Advance(2);
        // Two seconds with no new audio already counts as unhealthy.
        Assert.False(health.IsHealthy);

        // Audio keeps arriving but nothing is processed: healthy for 30 s from the first chunk.
        Assert.True(HealthyAfter(27));
        // The clock is now 30 s past the first chunk, with nothing processed, so the grace has
        // ended.
        Assert.False(HealthyAfter(1));
        health.AudioProcessed();
        Assert.True(health.IsHealthy);
        // A processed chunk at 30 s keeps the state healthy up to 59 s, and at 60 s it fails
        // again.
        Assert.True(HealthyAfter(29));
        Assert.False(HealthyAfter(1));
    }
}
