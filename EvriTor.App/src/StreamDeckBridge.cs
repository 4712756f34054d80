/*
 * Serves a current-user named pipe on which a local client writes one lowercase command line and
 * gets one word back. The constructor starts ListenAsync, which handles one connection per
 * iteration. It reads the command with ReadAsync, forwards only four known commands to the
 * dispatch delegate and turns any reply outside a fixed set into "failed". SendCommandAsync is the
 * matching client, and Dispose stops the loop.
 */
using System.IO.Pipes;
using System.Security.Principal;
using System.Text;

namespace EvriTor.App;

internal sealed class StreamDeckBridge : IDisposable
{
    internal const string PipeName = "EvriTor.StreamDeck.v1";
    readonly Func<string, CancellationToken, Task<string>> dispatch;
    readonly string pipe;
    readonly CancellationTokenSource stop = new();
    readonly Task listener;
    internal StreamDeckBridge(Func<string, CancellationToken, Task<string>> dispatch, string pipeName = PipeName)
    { this.dispatch = dispatch; pipe = pipeName; listener = ListenAsync(stop.Token); }
    async Task ListenAsync(CancellationToken cancel)
    {
        // IO and access errors wait 250 ms before retrying, a read or write timeout just drops
        // that client, and only cancellation of the stop token ends the loop.
        while (!cancel.IsCancellationRequested)
        {
            try
            {
                // One instance at a time: each iteration creates a fresh server, so a second
                // client waits until the current one has been answered.
                await using var server = new NamedPipeServerStream(pipe, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                await server.WaitForConnectionAsync(cancel).ConfigureAwait(false);
                // Only reading and writing get two-second limits; the dispatch call itself runs
                // until the bridge is stopped.
                using var read = CancellationTokenSource.CreateLinkedTokenSource(cancel); read.CancelAfter(TimeSpan.FromSeconds(2));
                var command = await ReadAsync(server, read.Token).ConfigureAwait(false); var result = "failed";
                if (command is "start_capture" or "end_session" or "evritor" or "status") result = await dispatch(command, cancel).ConfigureAwait(false);
                // An empty or unknown command skips dispatch and answers "failed".
                if (result is not ("accepted" or "tested" or "failed" or "active" or "not_ready" or "not_active" or "already_active" or "busy" or "ready")) result = "failed";
                using var write = CancellationTokenSource.CreateLinkedTokenSource(cancel); write.CancelAfter(TimeSpan.FromSeconds(2));
                await server.WriteAsync(Encoding.ASCII.GetBytes(result + "\n"), write.Token).ConfigureAwait(false);
            }
            catch (IOException) { await DelayAsync(cancel).ConfigureAwait(false); }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested) { break; }
            catch (OperationCanceledException) { }
            catch (UnauthorizedAccessException) { await DelayAsync(cancel).ConfigureAwait(false); }
        }
    }
    /// <summary>
    /// The client side of the bridge: sends one command line and returns the one-word reply,
    /// read with the same line rules as the command.
    /// </summary>
    internal static async Task<string> SendCommandAsync(string command, string pipeName)
    {
        await using var client = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
        // The five seconds cover connecting, writing and reading together.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        await client.ConnectAsync(timeout.Token).ConfigureAwait(false);
        await client.WriteAsync(Encoding.ASCII.GetBytes(command + "\n"), timeout.Token).ConfigureAwait(false);
        return await ReadAsync(client, timeout.Token).ConfigureAwait(false);
    }
    /// <summary>
    /// Cancellation is swallowed here so the loop's own condition check ends the loop.
    /// </summary>
    static async Task DelayAsync(CancellationToken cancel) { try { await Task.Delay(250, cancel).ConfigureAwait(false); } catch (OperationCanceledException) { } }
    static async Task<string> ReadAsync(Stream stream, CancellationToken token)
    {
        byte[] one = new byte[1]; var text = new StringBuilder();
        // Reading one byte at a time consumes nothing past the newline. At length 16 a newline
        // still returns the text, but a 17th letter ends the loop with "", so commands hold at
        // most 16 characters. Uppercase, '\r', other bytes or end of stream also give "".
        while (text.Length <= 16 && await stream.ReadAsync(one, token).ConfigureAwait(false) == 1)
        { int character = one[0]; if (character == '\n') return text.ToString(); if (character is not (>= 'a' and <= 'z' or '_')) return ""; text.Append((char)character); }
        return "";
    }
    /// <summary>
    /// The token source is disposed only after the listener finishes, so the loop never touches a
    /// disposed token.
    /// </summary>
    public void Dispose() { stop.Cancel(); listener.ContinueWith(_ => stop.Dispose(), TaskScheduler.Default); }
}
