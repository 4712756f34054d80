/*
 * Keeps crash and unclean-exit reports as JSON files in one directory and detects runs that ended
 * without a clean shutdown. MarkRunning writes a marker holding the version. MarkCleanExit or an
 * unhandled Write removes it, so a marker still present on a later call makes RecoverUncleanExit
 * save a synthetic report. RestartForUpdate briefly swaps the marker for a JSON record of the
 * source and target versions, so an update that reaches its target is not counted as a crash. Save
 * and Pending both call Prune, which limits the directory by count and age, and Delete removes one
 * report by id.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;

namespace EvriTor.Core.Telemetry;

/// <summary>A sanitized process crash retained for the next consented diagnostics send.</summary>
public sealed record CrashReport(
    string Id,
    string Kind,
    DateTimeOffset OccurredAt,
    string AppVersion,
    JsonElement ExceptionList);

/// <summary>Private, durable store for the newest unsent crash reports. Local files keep only the 20 newest reports for 30 days.</summary>
public sealed class CrashReports
{
    public static readonly TimeSpan MaxAge = TimeSpan.FromDays(30);
    public const int MaxFiles = 20;

    private string directory;
    private readonly TimeProvider clock;
    public CrashReports(string directory, TimeProvider? time = null) =>
        (this.directory, clock) = (directory, time ?? TimeProvider.System);
    /// <summary>
    /// The marker shares the directory with reports, but its .marker extension keeps it out of the
    /// *.json listing in Prune and Pending.
    /// </summary>
    private string Marker => Path.Combine(directory, "running.marker");

    public void Write(Exception exception, string kind, string version)
    {
        try
        {
            // Any failure is swallowed, so Write itself never throws. The report is saved before
            // the marker is removed.
            Save(new(Guid.NewGuid().ToString("N"), kind, clock.GetUtcNow(), version, ExceptionList(exception)));
            // An unhandled crash already has its own report, so removing the marker stops
            // RecoverUncleanExit from adding a second unclean_exit report for the same run.
            if (kind == "unhandled") File.Delete(Marker);
        }
        catch { }
    }

    /// <summary>Record launch provenance before services/native initialization can fail.</summary>
    public void MarkRunning(string version)
    {
        // The directory is created first because this may be the first write. The marker's
        // last-write time later becomes the unclean exit's timestamp.
        try { Directory.CreateDirectory(directory); File.WriteAllText(Marker, version); }
        catch { }
    }

    public void MarkCleanExit()
    {
        try { File.Delete(Marker); } catch { }
    }

    /// <summary>Create a provenance marker before replacing files, run the wrapped launch and restore its previous state.</summary>
    public void RestartForUpdate(string targetVersion, Action restart)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(targetVersion);
        ArgumentNullException.ThrowIfNull(restart);
        string? previous = null;
        DateTime previousWrite = default;
        // The new marker is written under a temporary name and then moved, so it replaces the old
        // one as a complete file rather than being written in place.
        var transient = Marker + ".update.tmp";
        try
        {
            // With no marker present, nothing is changed here and nothing is restored afterwards.
            if (File.Exists(Marker))
            {
                previous = File.ReadAllText(Marker);
                previousWrite = File.GetLastWriteTimeUtc(Marker);
                // The old text and timestamp are carried into the JSON marker. This lets
                // RecoverUncleanExit still report the pre-update version and launch time if the
                // target version never starts.
                var marker = new UpdateRestartMarker(1, previous.Trim(), targetVersion, new(previousWrite, TimeSpan.Zero));
                File.WriteAllText(transient, JsonSerializer.Serialize(marker));
                File.Move(transient, Marker, overwrite: true);
            }
        }
        catch { }
        // restart runs even if marker handling failed. Its exceptions propagate after the finally
        // block has restored the marker.
        try { restart(); }
        finally
        {
            // The original plain-text marker and its write time are put back, so the current
            // process again counts as running. The JSON form only matters if execution never
            // reaches this point.
            if (previous is not null)
            {
                try
                {
                    File.WriteAllText(transient, previous);
                    File.Move(transient, Marker, overwrite: true);
                    File.SetLastWriteTimeUtc(Marker, previousWrite);
                }
                catch { }
            }
            // This clears a leftover temporary file if either move failed.
            TryDelete(transient);
        }
    }

    /// <summary>Create a local report when the previous process lost its in-process crash observers without a clean exit.</summary>
    public void RecoverUncleanExit(string? currentVersion = null)
    {
        try
        {
            // No marker means the last run called MarkCleanExit or already wrote an unhandled
            // report.
            if (!File.Exists(Marker)) return;
            var version = File.ReadAllText(Marker).Trim();
            var occurred = new DateTimeOffset(File.GetLastWriteTimeUtc(Marker), TimeSpan.Zero);
            // A leading brace marks the JSON form written by RestartForUpdate. The plain form is
            // just the version text.
            if (version.StartsWith('{'))
            {
                UpdateRestartMarker? restart = null;
                try { restart = JsonSerializer.Deserialize<UpdateRestartMarker>(version); }
                catch (JsonException) { }
                // A JSON marker that fails to parse, or that lacks any required field, is still
                // reported, but under the version "unknown".
                if (restart is { Schema: 1 } && !string.IsNullOrWhiteSpace(restart.AppVersion) &&
                    !string.IsNullOrWhiteSpace(restart.TargetVersion) && restart.StartedAt != default)
                {
                    // The update reached its target release, so the restart was expected and the
                    // marker is cleared without a report.
                    if (SameRelease(currentVersion, restart.TargetVersion)) { File.Delete(Marker); return; }
                    // Otherwise the report names the pre-update version and the time the update
                    // began.
                    version = restart.AppVersion;
                    occurred = restart.StartedAt;
                }
                else version = "unknown";
            }
            var frames = JsonSerializer.SerializeToElement(new[]
            {
                new Dictionary<string, object?>
                {
                    ["type"] = "EvriTor.UncleanExit",
                    ["value"] = "EvriTor ended without closing normally.",
                    ["mechanism"] = new Dictionary<string, object?> { ["handled"] = false, ["synthetic"] = true, ["type"] = "generic" },
                },
            });
            // An empty plain marker is also reported under "unknown".
            Save(new(Guid.NewGuid().ToString("N"), "unclean_exit", occurred, version.Length == 0 ? "unknown" : version, frames));
            // The marker is deleted only after Save succeeds. If Save throws, the marker stays and
            // recovery is tried again on the next call.
            File.Delete(Marker);
        }
        catch { }
    }

    private static bool SameRelease(string? current, string target) =>
        Version.TryParse(current, out var currentRelease) && Version.TryParse(target, out var targetRelease) &&
        currentRelease.Major == targetRelease.Major && currentRelease.Minor == targetRelease.Minor &&
        Math.Max(currentRelease.Build, 0) == Math.Max(targetRelease.Build, 0) &&
        Math.Max(currentRelease.Revision, 0) == Math.Max(targetRelease.Revision, 0);

    public IReadOnlyList<CrashReport> Pending()
    {
        var reports = new List<CrashReport>();
        // Prune removes expired and excess files first and returns the survivors newest first.
        foreach (var path in Prune())
        {
            // A file that cannot be read or parsed is deleted so it is not retried forever. A file
            // holding JSON null is skipped but kept.
            try { if (JsonSerializer.Deserialize<CrashReport>(File.ReadAllText(path)) is { } report) reports.Add(report); }
            catch { TryDelete(path); }
        }
        // Reports are sorted oldest first by when the crash occurred, which can differ from file
        // write order.
        return reports.OrderBy(report => report.OccurredAt).ToList();
    }

    public void Delete(string id) => TryDelete(Path.Combine(directory, id + ".json"));

    private void Save(CrashReport report)
    {
        Directory.CreateDirectory(directory);
        var final = Path.Combine(directory, report.Id + ".json");
        // The report is written to a .tmp name and then moved, so the *.json listing never picks
        // up a partially written report.
        File.WriteAllText(final + ".tmp", JsonSerializer.Serialize(report));
        File.Move(final + ".tmp", final, overwrite: true);
        // Pruning after each save keeps the directory at no more than MaxFiles reports.
        Prune();
    }

    private List<string> Prune()
    {
        if (!Directory.Exists(directory)) return [];
        var cutoff = clock.GetUtcNow().UtcDateTime - MaxAge;
        var files = Directory.GetFiles(directory, "*.json").OrderByDescending(File.GetLastWriteTimeUtc).ToList();
        // Files are ranked by last-write time. With 25 reports, the five at indexes 20–24 are
        // removed, along with any file written more than MaxAge before the clock's current time. A
        // failed delete is ignored, but the path is still dropped from the result.
        foreach (var path in files.Where((path, index) => index >= MaxFiles || File.GetLastWriteTimeUtc(path) < cutoff).ToList()) { TryDelete(path); files.Remove(path); }
        return files;
    }

    private static void TryDelete(string path) { try { File.Delete(path); } catch { } }

    internal static JsonElement ExceptionList(Exception exception)
    {
        var list = new List<Dictionary<string, object?>>();
        // The loop walks from the outer exception through each InnerException, so the list is
        // outermost first.
        for (var current = exception; current is not null; current = current.InnerException)
        {
            // GetFrames lists the most recent call first, and reversing it gives caller-first
            // order.
            var frames = new StackTrace(current, fNeedFileInfo: true).GetFrames()?.Reverse()
                .Select(Frame).ToList() ?? [];
            var item = new Dictionary<string, object?>
            {
                ["type"] = current.GetType().FullName ?? current.GetType().Name,
                ["value"] = current.Message,
                ["mechanism"] = new Dictionary<string, object?> { ["handled"] = false, ["synthetic"] = false, ["type"] = "generic" },
            };
            if (frames.Count > 0) item["stacktrace"] = new Dictionary<string, object?> { ["type"] = "raw", ["frames"] = frames };
            list.Add(item);
        }
        // This is reached only when exception is null, because the loop then adds nothing.
        if (list.Count == 0)
            list.Add(new Dictionary<string, object?>
            {
                ["type"] = "Unknown", ["value"] = "Unknown error.",
                ["mechanism"] = new Dictionary<string, object?> { ["handled"] = false, ["synthetic"] = true, ["type"] = "generic" },
            });
        return JsonSerializer.SerializeToElement(list);
    }

    private static Dictionary<string, object?> Frame(StackFrame frame)
    {
        var method = frame.GetMethod();
        var declaring = method?.DeclaringType?.FullName;
        // in_app is true only when the declaring type's full name starts with "EvriTor.". A frame
        // with no declaring type counts as external.
        var value = new Dictionary<string, object?>
        {
            ["platform"] = "custom",
            ["lang"] = "csharp",
            ["resolved"] = true,
            ["function"] = method is null ? "unknown" : declaring is null ? method.Name : declaring + "." + method.Name,
            ["in_app"] = declaring?.StartsWith("EvriTor.", StringComparison.Ordinal) == true,
        };
        if (method?.DeclaringType?.Namespace is { } module) value["module"] = module;
        // Line and column are added only when a file name is known.
        if (frame.GetFileName() is { } file)
        {
            value["filename"] = file;
            value["lineno"] = frame.GetFileLineNumber();
            value["colno"] = frame.GetFileColumnNumber();
        }
        return value;
    }

    /// <summary>
    /// RecoverUncleanExit accepts this record only when Schema is 1.
    /// </summary>
    private sealed record UpdateRestartMarker(int Schema, string AppVersion, string TargetVersion, DateTimeOffset StartedAt);
}
