/*
 * Holds sandbox probe results for a worker and decides whether execution may proceed.
 */
namespace EvriTor.Core.AdminRunner;

public sealed record WorkerIsolationReport(
    bool InsideReadWrite, bool OutsideReadDenied, bool OutsideWriteDenied,
    bool ModelProfileDenied, bool NetworkDenied, bool UnixSocketDenied,
    bool DetachedChildrenStopped, string Limitation, bool ExecutionAdapterVerified = false)
{
    /// <summary>
    /// Requires all eight flags; Limitation is ignored, and the adapter flag defaults to false.
    /// </summary>
    public bool CanExecute =>
        InsideReadWrite && OutsideReadDenied && OutsideWriteDenied && ModelProfileDenied &&
        NetworkDenied && UnixSocketDenied && DetachedChildrenStopped && ExecutionAdapterVerified;
}
