/*
 * Adapts Velopack's UpdateManager to IUpdateSource in a fixed order. FindLatestAsync stores the
 * found update, and DownloadAsync fetches it and marks it pending. ApplyAndRestart or ApplyOnExit
 * then uses the pending release.
 */
using EvriTor.Core.Updates; using Velopack;
namespace EvriTor.App; internal sealed class VelopackUpdateSource(UpdateManager manager) : IUpdateSource {
 /// <summary>
 /// The check is cancelled by the caller's token or after 15 seconds, whichever comes first.
 /// </summary>
 private UpdateInfo? found,pending; public async Task<string?> FindLatestAsync(CancellationToken token){using var check=CancellationTokenSource.CreateLinkedTokenSource(token);check.CancelAfter(TimeSpan.FromSeconds(15));found=await manager.CheckForUpdatesAsync().WaitAsync(check.Token);return found?.TargetFullRelease.Version.ToString();}
 public async Task DownloadAsync(Action<int> progress,CancellationToken token){if(found is null)throw new InvalidOperationException("No update was found to download.");await manager.DownloadUpdatesAsync(found,progress,token);pending=found;}
 public void ApplyAndRestart(){var release=pending?.TargetFullRelease??throw new InvalidOperationException("No update is ready to apply.");App.Crashes.RestartForUpdate(release.Version.ToString(),()=>manager.ApplyUpdatesAndRestart(release));}
 public void ApplyOnExit()=>manager.WaitExitThenApplyUpdates(pending?.TargetFullRelease,silent:true,restart:false);}
