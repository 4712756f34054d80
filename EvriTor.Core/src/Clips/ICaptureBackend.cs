/*
 * Describes a replay-buffer capture source: reading its configuration and state, starting,
 * stopping and saving the buffer, and checking audio readiness.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace EvriTor.Core.Clips;

public sealed record ReplayConfiguration(bool Enabled, int Seconds);

public interface ICaptureBackend : IAsyncDisposable
{
    string AppName { get; }
    bool IsConnected { get; }

    Task<ReplayConfiguration> ReadReplayConfigurationAsync(CancellationToken cancellationToken = default);
    Task<ReplayState> ReadReplayStateAsync(CancellationToken cancellationToken = default);
    Task StartReplayAsync(CancellationToken cancellationToken = default);
    Task StopReplayAsync(CancellationToken cancellationToken = default);
    Task<string> SaveReplayAsync(CancellationToken cancellationToken = default);
    Task<Obs.ObsAudioReadiness> CheckAudioAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// The default body just reports Unavailable, so a backend that cannot change its replay length
    /// needs no implementation of this method.
    /// </summary>
    Task<ReplayLengthSyncResult> SetReplayLengthAsync(
        int seconds,
        string backupDirectory,
        CancellationToken cancellationToken = default)
        => Task.FromResult(ReplayLengthSyncResult.Unavailable);
}
