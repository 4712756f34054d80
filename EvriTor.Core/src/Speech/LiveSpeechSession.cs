using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;

namespace EvriTor.Core.Speech;

/// <summary>
/// Keeps whisper.cpp's whisper-server loaded on a loopback port so each short window is answered
/// without reloading the model. Disposing it stops the helper and hands back the inference slot.
/// </summary>
public sealed class LiveSpeechSession : IAsyncDisposable
{
    private readonly SpeechTools tools;
    private readonly Action release;
    private readonly Action<string>? status;
    private readonly HttpClient http = new();
    private Process? process;
    private int port;
    private bool disposed;

    public LiveSpeechSession(SpeechTools tools, Action release, Action<string>? status)
    {
        this.tools = tools;
        this.release = release;
        this.status = status;
    }

    public bool Ready { get; private set; }

    public string Status { get; private set; } = "";

    public int ProcessId => process?.Id ?? 0;

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        Ready = false;
        Report("Loading the local speech model…");
        using (var probe = new TcpListener(IPAddress.Loopback, 0))
        {
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
        }
        var start = new ProcessStartInfo(tools.ServerExecutable)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetDirectoryName(tools.ServerExecutable)!,
        };
        // The same decoding settings as recording transcription, plus the Voice-Activity-Detector
        // so steady microphone noise yields no text.
        string[] arguments =
        [
            "-m", tools.Model, "--host", "127.0.0.1", "--port", port.ToString(), .. Transcription.DecodingArguments,
            "--vad", "-vm", tools.VadModel,
        ];
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        process = Process.Start(start) ?? throw new IOException("The speech helper did not start.");
        // The server opens its port once the model is loaded; any HTTP answer means it is ready.
        while (true)
        {
            if (process.HasExited) throw new IOException("The speech helper stopped while loading the model.");
            try
            {
                using var _ = await http.GetAsync($"http://127.0.0.1:{port}/", cancellationToken);
                break;
            }
            catch (HttpRequestException)
            {
                await Task.Delay(200, cancellationToken);
            }
        }
        Ready = true;
        Report("Listening for ‘evritor’.");
    }

    public async Task<SpeechResult> RecognizeAsync(byte[] pcm16, CancellationToken cancellationToken = default)
    {
        if (!Transcription.HasAudibleSamples(pcm16)) return new SpeechResult("", []);
        // A helper that was killed or crashed is replaced before the request, under a new id.
        if (process!.HasExited)
        {
            Report("The speech helper stopped. Restarting it…");
            process.Dispose();
            await StartAsync(cancellationToken);
        }
        using var form = new MultipartFormDataContent
        {
            Part(new ByteArrayContent(Transcription.WaveBytes(pcm16)), "file", "audio.wav"),
            Part(new StringContent("verbose_json"), "response_format"),
        };
        using var response = await http.PostAsync($"http://127.0.0.1:{port}/inference", form, cancellationToken);
        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
        var root = document.RootElement;
        if (root.TryGetProperty("error", out var error)) throw new IOException("Local speech failed: " + error.GetString());
        // verbose_json lists each segment's tokens as words, with their own leading spaces and
        // times in seconds from the start of the posted audio.
        var tokens = root.GetProperty("segments").EnumerateArray()
            .SelectMany(segment => segment.TryGetProperty("words", out var words)
                ? (IEnumerable<JsonElement>)words.EnumerateArray() : [])
            .Select(word => new SpeechToken(
                word.GetProperty("start").GetDouble(), word.GetProperty("end").GetDouble(), word.GetProperty("word").GetString()!))
            .ToArray();
        return new SpeechResult(root.GetProperty("text").GetString()!.Trim(), tokens);
    }

    /// <summary>whisper-server's form parser reads only quoted names, which HttpClient leaves bare.</summary>
    private static HttpContent Part(HttpContent content, string name, string? fileName = null)
    {
        content.Headers.ContentDisposition = new("form-data")
        {
            Name = $"\"{name}\"",
            FileName = fileName is null ? null : $"\"{fileName}\"",
        };
        return content;
    }

    private void Report(string message)
    {
        Status = message;
        status?.Invoke(message);
    }

    public async ValueTask DisposeAsync()
    {
        if (disposed) return;
        disposed = true;
        Ready = false;
        try
        {
            if (process is { HasExited: false })
            {
                process.Kill(true);
                await process.WaitForExitAsync();
            }
        }
        finally
        {
            process?.Dispose();
            http.Dispose();
            release();
        }
    }
}
