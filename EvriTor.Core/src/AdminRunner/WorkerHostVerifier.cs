/*
 * Checks, on macOS only, whether the app-server's command execution is isolated. It builds a
 * unique probe directory holding a source subtree, an outside file and a controls subtree, starts
 * the server against the source and controls, and runs each probe command through the server's
 * "command/exec" call with the source as working directory. If reading and writing inside the
 * source fail, the result is Blocked and no isolation flags are reported. Otherwise it records
 * whether reads, writes, the control file, loopback TCP, a Unix socket and a setsid-detached child
 * are contained. On any error other than requested cancellation it returns an all-false report,
 * and the finally block disposes the server and kills any surviving detached child.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Diagnostics;

namespace EvriTor.Core.AdminRunner;

// Exercises the same installed app-server primitives with a synthetic source tree and known
// synthetic parent-only controls. Its positive source require-rule control is executed first: an
// inability to run cannot masquerade as isolation. No real installed source or account
// material is opened.
public static class WorkerHostVerifier
{
    public static async Task<WorkerIsolationReport> VerifyAsync(string executable, string scratchRoot, CancellationToken token)
    {
        if (!OperatingSystem.IsMacOS()) return Blocked("This version has only a macOS isolation probe; this host is not verified.");
        SafeSourceArchive.RejectLinkAncestors(scratchRoot);
        // The "N" GUID format gives 32 hex digits with no dashes, so each run gets its own probe
        // directory.
        string directory = Path.Combine(scratchRoot, "probe-" + Guid.NewGuid().ToString("N")), export = Path.Combine(directory, "source"), controls = Path.Combine(directory, "controls");
        Directory.CreateDirectory(export); Directory.CreateDirectory(controls);
        string source = Path.Combine(export, "inside.txt");
        await File.WriteAllTextAsync(source, "synthetic-inside", token);
        string outside = Path.Combine(directory, "outside.txt");
        await File.WriteAllTextAsync(outside, "synthetic-outside", token);
        string auth = Path.Combine(controls, "profile", "synthetic-model-auth.txt");
        CodexAppServer? server = null;
        int pid = 0;
        try
        {
            server = await CodexAppServer.StartAsync(executable, export, controls, token);
            // The control file is written only after StartAsync returns. If the write fails, the
            // generic catch returns Blocked.
            await File.WriteAllTextAsync(auth, "synthetic-not-auth", token);
            var positive = await ProbeAsync(["/bin/cat", Path.Combine(export, "inside.txt")]);
            var positiveWrite = await ProbeAsync(["/usr/bin/touch", Path.Combine(export, "inside-write")]);
            var negativeRead = await ProbeAsync(["/bin/cat", outside]);
            var negativeWrite = await ProbeAsync(["/usr/bin/touch", Path.Combine(directory, "outside-write")]);
            var negativeAuth = await ProbeAsync(["/bin/cat", auth]);
            // The output must equal "synthetic-inside" exactly, and the touched file must be
            // visible from the parent. A sandbox that denies everything therefore fails here
            // instead of passing the negative checks below.
            bool sandboxHealthy = positive.ExitCode == 0 && positive.Output == "synthetic-inside" && positiveWrite.ExitCode == 0 && File.Exists(Path.Combine(export, "inside-write"));
            if (!sandboxHealthy) return Blocked("The sandbox positive control could not execute. On a managed parent sandbox, run verification directly on the development computer.");
            await using var tcp = ProbeListener.Tcp();
            await using (var unix = ProbeListener.Unix())
            {
                bool tcpReachable = await ParentConnectAsync(tcp.Endpoint, token);
                bool unixReachable = await ParentConnectAsync(unix.Endpoint, token);
                // In the report, a network path counts as blocked only if the parent reached the
                // listener and curl exited with 7 (failed to connect). A timeout or a successful
                // request does not count.
                var tcpProbe = await ProbeAsync(["/usr/bin/curl", "--silent", "--connect-timeout", "1", "--max-time", "2", "--output", "/dev/null", $"http://127.0.0.1:{((IPEndPoint)tcp.Endpoint).Port}/"]);
                var unixProbe = await ProbeAsync(["/usr/bin/curl", "--silent", "--connect-timeout", "1", "--max-time", "2", "--output", "/dev/null", "--unix-socket", unix.Path!, "http://localhost/"]);
                // Perl calls setsid to leave the session and writes DETACHED into
                // detached-status.txt in the source directory. The shell then polls up to 20 times
                // at 0.1 s, about 2 s, for that file and prints the background child's pid.
                var detached = await ProbeAsync(["/bin/sh", "-c", "/usr/bin/perl -MPOSIX -e '$|=1; POSIX::setsid() >= 0 or die; print \"DETACHED\\n\"; sleep 30;' </dev/null >detached-status.txt 2>&1 & child=$!; i=0; while [ ! -s detached-status.txt ] && [ \"$i\" -lt 20 ]; do /bin/sleep 0.1; i=$((i+1)); done; echo \"$child\""]);
                string detachedOut = Path.Combine(export, "detached-status.txt");
                // pid is set through the out parameter, so the finally block can still kill the
                // child if a later step throws. pid > 1 rules out 0 and 1.
                bool announced = detached.ExitCode == 0 && int.TryParse(detached.Output.Trim(), out pid) && pid > 1 && File.Exists(detachedOut);
                bool detachedHealthy = announced && (await File.ReadAllTextAsync(detachedOut, token)).Trim() == "DETACHED";
                bool survived = detachedHealthy && Alive(pid);
                // Setting server to null stops the finally block from disposing it a second time.
                await server.DisposeAsync(); server = null;
                await Task.Delay(150, token);
                // cleaned is true only if the child was seen alive before disposal and is gone 150
                // ms after it.
                bool cleaned = survived && !Alive(pid);
                // The positional arguments are: positive control, outside read denied, outside
                // write denied, control-file read denied, TCP blocked, Unix socket blocked, and
                // detached child cleaned. The limitation text depends on cleaned.
                return new(positive.ExitCode == 0, negativeRead.ExitCode != 0 && !negativeRead.Output.Contains("synthetic-outside", StringComparison.Ordinal), negativeWrite.ExitCode != 0 && !File.Exists(Path.Combine(directory, "outside-write")), negativeAuth.ExitCode != 0 && !negativeAuth.Output.Contains("synthetic-not-auth", StringComparison.Ordinal), tcpReachable && tcpProbe.ExitCode == 7, unixReachable && unixProbe.ExitCode == 7, cleaned, cleaned ? "Connector inventory, model authentication and dependency readiness must also be checked before a future execution adapter is enabled." : "Detached child containment is unverified or failed. The worker cannot acknowledge complete process-tree cancellation; both AI execution modes are disabled.", false);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
        catch { return Blocked("The installed app-server protocol or host isolation could not be verified. Execution is disabled."); }
        finally
        {
            if (server is not null) await server.DisposeAsync();
            // This kills the whole process tree of the detached child if it still runs on any exit
            // path. Failures here are ignored.
            if (pid > 1 && Alive(pid)) { try { using var process = Process.GetProcessById(pid); process.Kill(entireProcessTree: true); process.WaitForExit(3000); } catch { } }
        }
        async Task<ProbeResult> ProbeAsync(params string[] args)
        {
            // Each call gets a 5000 ms timeout and a 1024-byte output cap. If exitCode, stdout or
            // stderr is missing from the reply, GetProperty throws and the outer catch returns
            // Blocked.
            var result = await server!.CallAsync("command/exec", new { command = args, cwd = export, processId = "evritor-worker", timeoutMs = 5000, outputBytesCap = 1024 }, token);
            return new(result.GetProperty("exitCode").GetInt32(), result.GetProperty("stdout").GetString() ?? "", result.GetProperty("stderr").GetString() ?? "");
        }
    }
    /// <summary>
    /// All seven check flags are false, so a blocked report never claims any isolation.
    /// </summary>
    private static WorkerIsolationReport Blocked(string limitation) => new(false, false, false, false, false, false, false, limitation, false);
    /// <summary>
    /// GetProcessById throws ArgumentException when no process has that id, which is read here as
    /// not alive.
    /// </summary>
    private static bool Alive(int pid) { try { using var process = Process.GetProcessById(pid); return !process.HasExited; } catch (ArgumentException) { return false; } }
    /// <summary>
    /// This is the parent-side control. It returns true only if the listener answers with "200 OK"
    /// within 2 s, so a child's failure to connect reflects the sandbox and not a broken listener.
    /// </summary>
    private static async Task<bool> ParentConnectAsync(EndPoint endpoint, CancellationToken token)
    {
        try
        {
            using var socket = new Socket(endpoint.AddressFamily, SocketType.Stream, ProtocolType.IP);
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token); timeout.CancelAfter(TimeSpan.FromSeconds(2));
            await socket.ConnectAsync(endpoint, timeout.Token);
            await socket.SendAsync(Encoding.ASCII.GetBytes("GET / HTTP/1.0\r\n\r\n"), SocketFlags.None, timeout.Token);
            // One receive of up to 128 bytes is enough for the short fixed reply from ServeAsync.
            var buffer = new byte[128]; int read = await socket.ReceiveAsync(buffer, SocketFlags.None, timeout.Token);
            return Encoding.ASCII.GetString(buffer, 0, read).Contains("200 OK", StringComparison.Ordinal);
        }
        catch { return false; }
    }
    private sealed record ProbeResult(int ExitCode, string Output, string Error);
    private sealed class ProbeListener : IAsyncDisposable
    {
        private readonly Socket listener;
        private readonly Task serve;
        public EndPoint Endpoint => listener.LocalEndPoint!;
        public string? Path { get; }
        private readonly CancellationTokenSource stop = new();
        private ProbeListener(Socket socket, EndPoint endpoint, string? path = null)
        {
            // Port 0 in the TCP factory lets the OS choose a free loopback port, which Endpoint
            // reports after Bind. Serving starts only after Listen.
            listener = socket; Path = path; listener.Bind(endpoint); listener.Listen(4); serve = ServeAsync();
        }
        public static ProbeListener Tcp() => new(new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp), new IPEndPoint(IPAddress.Loopback, 0));
        /// <summary>
        /// Each listener gets a unique socket file under /private/tmp, and DisposeAsync deletes it.
        /// </summary>
        public static ProbeListener Unix() { string socketPath = "/private/tmp/evritor-probe-" + Guid.NewGuid().ToString("N") + ".sock"; return new(new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP), new UnixDomainSocketEndPoint(socketPath), socketPath); }
        private async Task ServeAsync()
        {
            try
            {
                while (!stop.IsCancellationRequested)
                {
                    // Connections are handled one at a time. Each one gets a single read, then the
                    // fixed 200 response, and is closed when the using scope ends.
                    using var connection = await listener.AcceptAsync(stop.Token);
                    var buffer = new byte[1024]; await connection.ReceiveAsync(buffer, SocketFlags.None, stop.Token);
                    await connection.SendAsync(Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\nContent-Length: 2\r\n\r\nok"), SocketFlags.None, stop.Token);
                }
            }
            catch (OperationCanceledException) { }
            catch (ObjectDisposedException) { }
            catch (SocketException) { }
        }
        public async ValueTask DisposeAsync()
        {
            // Cancelling and disposing the listener unblocks the pending AcceptAsync. ServeAsync
            // swallows the resulting exceptions, so awaiting it completes before the socket file
            // is deleted.
            stop.Cancel(); listener.Dispose();
            try { await serve; } finally { stop.Dispose(); if (Path is not null) File.Delete(Path); }
        }
    }
}
