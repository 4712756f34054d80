/*
 * Runs a Codex app-server child process on macOS and exchanges newline-delimited JSON messages
 * with it over standard input and output. StartAsync writes a restrictive profile into a fresh
 * controls directory, launches the process and completes an initialize handshake before returning
 * the instance. CallAsync registers a numbered pending completion, writes the request and waits,
 * while the background reader matches responses by id and answers every server-initiated request
 * with an error. A standard error drain and the shared lifetime token link the loops: cancelling
 * lifetime ends reading, and the reader then fails all pending calls.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace EvriTor.Core.AdminRunner;

internal sealed class CodexAppServer : IAsyncDisposable
{
    private readonly Process process;
    private readonly Task reader;
    private readonly Task errors;
    /// <summary>
    /// Incremented atomically for each call, so the first request id is 1 and ids are not reused
    /// within an instance.
    /// </summary>
    private long nextId;
    /// <summary>
    /// Calls awaiting a response, keyed by request id; the reader completes entries and CallAsync
    /// removes its own entry whatever the outcome.
    /// </summary>
    private readonly ConcurrentDictionary<long, TaskCompletionSource<JsonElement>> pending = new();
    /// <summary>
    /// Keeps whole lines from interleaving on standard input, since CallAsync and the reader's
    /// refusal replies can write at the same time.
    /// </summary>
    private readonly SemaphoreSlim writes = new(1, 1);
    private readonly CancellationTokenSource lifetime = new();
    private CodexAppServer(Process process)
    {
        this.process = process;
        // Both loops start as soon as the instance exists, so output is already being consumed
        // when the first call is sent.
        reader = ReadAsync();
        errors = DrainErrorsAsync();
    }
    public static async Task<CodexAppServer> StartAsync(string executable, string export, string controls, CancellationToken token)
    {
        // Only an existing absolute executable on macOS is accepted; anything else is reported as
        // unverified isolation.
        if (!OperatingSystem.IsMacOS() || !Path.IsPathFullyQualified(executable) || !File.Exists(executable))
            throw new WorkerException("isolation_unverified");
        SafeSourceArchive.RejectLinkAncestors(controls);
        Directory.CreateDirectory(controls);
        var profile = Path.Combine(controls, "profile");
        var home = Path.Combine(controls, "home");
        // An existing profile directory is rejected rather than reused, so the profile always goes
        // into a directory this call created.
        if (Directory.Exists(profile)) throw new WorkerException("invalid_profile");
        Directory.CreateDirectory(profile);
        Directory.CreateDirectory(home);
        Directory.CreateDirectory(Path.Combine(home, "tmp"));
        await File.WriteAllTextAsync(
            Path.Combine(profile, "config.toml"), Profile(export), token);
        var start = WorkerProcess.StartInfo(executable, export, home, ["app-server"]);
        // CODEX_HOME points the child at the generated profile, while the separate home directory
        // with its tmp folder is passed to WorkerProcess.StartInfo.
        start.Environment["CODEX_HOME"] = profile;
        var child = new Process { StartInfo = start };
        if (!child.Start()) throw new WorkerException("process_failed");
        var server = new CodexAppServer(child);
        try
        {
            await server.CallAsync("initialize",
                new { clientInfo = new { name = "evritor-local-worker", version = "0.0.0" }, capabilities = new { experimentalApi = true } },
                token);
            // The initialized notification carries no id, so it is written directly and no
            // response is awaited.
            await server.WriteAsync(new { method = "initialized" }, token);
            return server;
        }
        catch
        {
            // A failed handshake kills the child and stops the loops before the exception
            // propagates.
            await server.DisposeAsync();
            throw;
        }
    }
    /// <summary>
    /// The export path is JSON-serialized so it becomes a quoted, escaped key, which TOML reads as
    /// a basic string; it is the only writable path, network is disabled and no shell environment
    /// is inherited.
    /// </summary>
    internal static string Profile(string export) => $$"""
approval_policy = "never"
default_permissions = "evritor-worker"
web_search = "disabled"
check_for_update_on_startup = false
[shell_environment_policy]
inherit = "none"
[features]
apps = false
[permissions.evritor-worker.filesystem]
":minimal" = "read"
"/System/Library/Perl" = "read"
{{JsonSerializer.Serialize(export)}} = "write"
[permissions.evritor-worker.network]
enabled = false

""";
    public async Task<JsonElement> CallAsync(string method, object parameters, CancellationToken token)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token, lifetime.Token);
        // Each call is bounded to 15 seconds and also ends when the instance's lifetime is
        // cancelled.
        timeout.CancelAfter(TimeSpan.FromSeconds(15));
        var id = Interlocked.Increment(ref nextId);
        var result = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!pending.TryAdd(id, result)) throw new WorkerException("invalid_response");
        try
        {
            await WriteAsync(new { id, method, @params = parameters }, timeout.Token);
            return await result.Task.WaitAsync(timeout.Token);
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            // Timeouts and lifetime cancellation surface as process_failed, while cancellation
            // through the caller's own token propagates unchanged.
            throw new WorkerException("process_failed");
        }
        finally { pending.TryRemove(id, out _); }
    }
    private async Task WriteAsync(object value, CancellationToken token)
    {
        var line = JsonSerializer.Serialize(value);
        // Lines over 1,048,576 characters are refused before the write lock is taken.
        if (line.Length > 1024 * 1024) throw new WorkerException("output_too_large");
        await writes.WaitAsync(token);
        try
        {
            await process.StandardInput.WriteLineAsync(line.AsMemory(), token);
            await process.StandardInput.FlushAsync(token);
        }
        finally { writes.Release(); }
    }
    private async Task ReadAsync()
    {
        try
        {
            while (!lifetime.IsCancellationRequested)
            {
                var line = await ReadLineAsync(process.StandardOutput, lifetime.Token);
                if (line is null) break;
                using var document = JsonDocument.Parse(line);
                var root = document.RootElement;
                // Messages without an id are notifications and are skipped.
                if (!root.TryGetProperty("id", out var idElement)) continue;
                // A message with both id and method is a request from the server; each one is
                // answered with an error, so nothing is approved.
                if (root.TryGetProperty("method", out _))
                {
                    await WriteAsync(new
                    {
                        id = idElement.Clone(),
                        error = new { code = -32000, message = "Worker approval and external tool requests are disabled." },
                    }, lifetime.Token);
                    continue;
                }
                // Responses with a non-integer id, or an id no longer pending such as one whose
                // call already timed out, are dropped.
                if (!idElement.TryGetInt64(out var id) || !pending.TryGetValue(id, out var result)) continue;
                // The result is cloned because the document is disposed at the end of each
                // iteration.
                if (root.TryGetProperty("error", out _)) result.TrySetException(new WorkerException("protocol_rejected"));
                else if (root.TryGetProperty("result", out var value)) result.TrySetResult(value.Clone());
                else result.TrySetException(new WorkerException("invalid_response"));
            }
        }
        catch (Exception) { }
        finally
        {
            // However the loop ends, whether by end of output, an exception or cancellation, every
            // call still waiting fails with process_failed.
            foreach (var waiting in pending.Values)
                waiting.TrySetException(new WorkerException("process_failed"));
        }
    }
    private async Task DrainErrorsAsync()
    {
        // Standard error is read with a 64 KiB bound; if that read throws, lifetime is cancelled
        // and the process tree killed, which also ends the output reader.
        try { await WorkerProcess.ReadBoundedAsync(process.StandardError, 64 * 1024, lifetime.Token); }
        catch
        {
            lifetime.Cancel();
            WorkerProcess.TryKillTree(process);
        }
    }
    /// <summary>
    /// Reads one character at a time so the line being built is capped at 1,048,576 characters; the
    /// newline itself is not included.
    /// </summary>
    private static async Task<string?> ReadLineAsync(StreamReader reader, CancellationToken token)
    {
        var result = new StringBuilder();
        var buffer = new char[1];
        while (await reader.ReadAsync(buffer, token) != 0)
        {
            if (buffer[0] == '\n') return result.ToString();
            if (result.Length >= 1024 * 1024) throw new WorkerException("output_too_large");
            result.Append(buffer[0]);
        }
        // At end of stream an empty remainder means the output closed between lines and yields
        // null, while a partial line without a newline is invalid.
        return result.Length == 0 ? null : throw new WorkerException("invalid_response");
    }
    public async ValueTask DisposeAsync()
    {
        lifetime.Cancel();
        WorkerProcess.TryKillTree(process);
        // Waits up to five seconds for both loops and ignores a timeout or fault there, so
        // disposal continues to release the process and token source.
        try { await Task.WhenAll(reader, errors).WaitAsync(TimeSpan.FromSeconds(5)); }
        catch { }
        process.Dispose();
        lifetime.Dispose();
    }
}
