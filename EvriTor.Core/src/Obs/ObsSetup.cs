/*
 * Finds OBS installations and turns on replay capture and the WebSocket server by rewriting the
 * active profile's basic.ini and the obs-websocket config.json, then connects. ConnectOrSetupAsync
 * is the entry point. With OBS running, it only reads the existing credentials and connects.
 * Otherwise PrepareStopped rewrites both files, Open launches OBS, and the connection is retried.
 * A changed file is written only while OBS is not running, and every existing file that changes is
 * first copied into the backup folder.
 */
using System.Diagnostics;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace EvriTor.Core.Obs;

/// <summary>An OBS executable and the config folder it uses; a portable one is opened with --portable.</summary>
public sealed record ObsInstallation(string Executable, string ConfigDirectory, bool Portable);

/// <summary>Where the OBS WebSocket server listens and the password it expects.</summary>
public sealed record ObsCredentials(int Port, string Password);

/// <summary>Small mechanical client for an OBS installation's own user or global setup folder.</summary>
public sealed class ObsSetup(string backupDirectory, Func<bool>? isRunning = null)
{
    /// <summary>Replay length and memory limit set while preparing a running OBS.</summary>
    public const int ActiveLoopSeconds = 30;
    public const int ActiveLoopMegabytes = 512;
    private readonly string backup = backupDirectory;
    /// <summary>
    /// By default OBS counts as running when any process named obs64 exists; a caller can pass its
    /// own check.
    /// </summary>
    private readonly Func<bool> running = isRunning ?? (() => Process.GetProcessesByName("obs64").Any());

    /// <summary>
    /// Returns one non-portable installation for each usual obs64.exe location that exists, all
    /// sharing the roaming obs-studio config folder; the list is empty when neither exists.
    /// </summary>
    public static IReadOnlyList<ObsInstallation> Detect()
    {
        var config = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "obs-studio");
        string[] candidates =
        [
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "obs-studio", "bin", "64bit", "obs64.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "obs-studio", "bin", "64bit", "obs64.exe")
        ];
        return [.. candidates.Distinct(StringComparer.OrdinalIgnoreCase).Where(File.Exists).Select(path => new ObsInstallation(path, config, false))];
    }

    /// <summary>
    /// A missing config.json, or a missing key in it, gives port 4455 and an empty password.
    /// Nothing is written, so this suits an OBS that is already running.
    /// </summary>
    public static ObsCredentials ReadCredentials(string configDirectory)
    {
        var path = Path.Combine(configDirectory, "plugin_config", "obs-websocket", "config.json");
        if (!File.Exists(path))
        {
            return new(4455, "");
        }
        var json = JsonNode.Parse(File.ReadAllText(path))?.AsObject()
            ?? throw new ObsException("OBS WebSocket settings could not be read.");
        return new(json["server_port"]?.GetValue<int>() ?? 4455, json["server_password"]?.GetValue<string>() ?? "");
    }

    /// <summary>
    /// The profile folder name comes from Basic/ProfileDir in user.ini, or from global.ini when
    /// user.ini gives none. Failing both, the single folder under basic/profiles is taken. No name,
    /// or several folders and no selection, throws.
    /// </summary>
    public static string ProfileFile(string configDirectory)
    {
        string? selection = null;
        foreach (var file in new[] { "user.ini", "global.ini" })
        {
            var path = Path.Combine(configDirectory, file);
            if (File.Exists(path) && selection is null)
            {
                selection = new IniFile(File.ReadAllText(path)).Get("Basic", "ProfileDir");
            }
        }
        var profilesDirectory = Path.Combine(Path.GetFullPath(configDirectory), "basic", "profiles");
        if (selection is null && Directory.Exists(profilesDirectory))
        {
            var profiles = Directory.GetDirectories(profilesDirectory);
            if (profiles.Length == 1)
            {
                selection = Path.GetFileName(profiles[0]);
            }
        }
        // Rejects a name that is not one plain path component, such as "a/b" whose file name is
        // only "b", and also "." or "..", so the profile path stays directly inside
        // basic/profiles.
        if (string.IsNullOrWhiteSpace(selection) || Path.GetFileName(selection) != selection || selection is "." or "..")
        {
            throw new ObsException("Open OBS once and choose a profile, then close OBS and retry setup.");
        }
        var profilePath = Path.Combine(profilesDirectory, selection, "basic.ini");
        if (!File.Exists(profilePath))
        {
            throw new ObsException("Open OBS once to finish its first-run setup, then close it and retry.");
        }
        return profilePath;
    }

    /// <summary>
    /// Turns the replay buffer on in the section OBS reads for its output mode: AdvOut when
    /// Output/Mode is Advanced, otherwise SimpleOutput. Advanced recording through custom FFmpeg
    /// throws. A positive RecRBTime is kept, so 45 stays 45; a missing, zero or non-numeric value
    /// becomes 30.
    /// </summary>
    public static string PrepareProfile(string original)
    {
        var ini = new IniFile(original);
        var section = ini.Get("Output", "Mode") == "Advanced" ? "AdvOut" : "SimpleOutput";
        if (section == "AdvOut" && ini.Get(section, "RecType") == "FFmpeg")
        {
            throw new ObsException("OBS custom FFmpeg output does not support replay capture. Choose Standard recording in OBS, then retry.");
        }
        ini.Set(section, "RecRB", "true");
        if (!(int.TryParse(ini.Get(section, "RecRBTime"), out var seconds) && seconds > 0))
        {
            ini.Set(section, "RecRBTime", "30");
        }
        return ini.ToString();
    }

    /// <summary>
    /// Both files are read, parsed and checked before either is written, so a bad port or
    /// unreadable JSON leaves both untouched. An existing port and password are kept. A missing
    /// password gets 24 random bytes as 32 Base64 characters. auth_required is set only when
    /// config.json is new.
    /// </summary>
    public ObsCredentials PrepareStopped(ObsInstallation installation)
    {
        if (running())
        {
            throw new ObsException("Close OBS when it is safe, then retry setup. An active OBS session will not be restarted.");
        }
        var profilePath = ProfileFile(installation.ConfigDirectory);
        var originalProfile = File.ReadAllText(profilePath);
        var preparedProfile = PrepareProfile(originalProfile);
        var configPath = Path.Combine(installation.ConfigDirectory, "plugin_config", "obs-websocket", "config.json");
        var originalWebSocket = File.Exists(configPath) ? File.ReadAllText(configPath) : null;
        var webSocket = originalWebSocket is null ? new JsonObject() : (JsonNode.Parse(originalWebSocket)?.AsObject() ?? throw new ObsException("OBS WebSocket settings could not be read."));
        var port = webSocket["server_port"]?.GetValue<int>() ?? 4455;
        var password = webSocket["server_password"]?.GetValue<string>() ?? Convert.ToBase64String(RandomNumberGenerator.GetBytes(24));
        if (port is < 1 or > 65535)
        {
            throw new ObsException("Check the WebSocket port in OBS before setup.");
        }
        ObsCredentials credentials = new(port, password);
        webSocket["server_enabled"] = true;
        webSocket["server_port"] = credentials.Port;
        webSocket["server_password"] = credentials.Password;
        if (originalWebSocket is null)
        {
            webSocket["auth_required"] = true;
        }
        // The profile goes first; if the WebSocket write then throws, the profile change stays.
        WriteWithBackup(profilePath, originalProfile, preparedProfile);
        WriteWithBackup(configPath, originalWebSocket, webSocket.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        return credentials;
    }

    /// <summary>
    /// Does nothing when the text is unchanged, so repeating setup writes and backs up nothing. A
    /// null original means the file did not exist and needs no backup. A timestamp plus a GUID keep
    /// repeated backups of one file apart. The text goes to a sibling .evritor.tmp file that then
    /// replaces the target.
    /// </summary>
    private void WriteWithBackup(string path, string? original, string content)
    {
        if (original == content)
        {
            return;
        }
        if (running())
        {
            throw new ObsException("OBS opened during setup. Close it when safe and retry.");
        }
        if (original is not null)
        {
            Directory.CreateDirectory(backup);
            File.Copy(path, Path.Combine(backup, $"{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}-{Path.GetFileName(path)}"));
        }
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporaryPath = path + ".evritor.tmp";
        try
        {
            File.WriteAllText(temporaryPath, content);
            // OBS may have started while the temporary file was written; checking again here
            // leaves the target unchanged, and finally removes the temporary file.
            if (running())
            {
                throw new ObsException("OBS opened during setup. Close it when safe and retry.");
            }
            File.Move(temporaryPath, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }
    /// <summary>
    /// A running OBS gets one connection try, and any failure but cancellation becomes an
    /// ObsException with guidance. A stopped OBS is prepared, opened, and tried up to 20 times, 500
    /// ms apart, about ten seconds of waiting plus connect time. Only WebSocket, OBS and
    /// cancellation errors are retried, and only while the caller's token is not cancelled.
    /// </summary>
    public async Task<ObsConnection> ConnectOrSetupAsync(ObsInstallation installation, CancellationToken cancellationToken = default)
    {
        if (!File.Exists(installation.Executable))
        {
            throw new ObsException("OBS was not found. Install OBS, then retry setup.");
        }
        if (running())
        {
            ObsCredentials credentials = ReadCredentials(installation.ConfigDirectory);
            try { return await ObsConnection.ConnectAsync(credentials.Port, credentials.Password, cancellationToken); }
            catch (Exception ex) when (ex is not OperationCanceledException) { throw new ObsException("Couldn't connect to running OBS. Enable Tools → WebSocket Server Settings, use manual connection, or close OBS when safe and retry setup."); }
        }
        var preparedCredentials = PrepareStopped(installation);
        Open(installation);
        for (var attempt = 0; attempt < 20; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try { return await ObsConnection.ConnectAsync(preparedCredentials.Port, preparedCredentials.Password, cancellationToken); }
            catch (Exception ex) when ((ex is WebSocketException or ObsException or OperationCanceledException) && !cancellationToken.IsCancellationRequested)
            {
                await Task.Delay(500, cancellationToken);
            }
        }
        throw new ObsException("OBS did not become ready. Finish any OBS startup dialog, then reconnect.");
    }

    /// <summary>
    /// Starts OBS through the shell from its own folder without waiting; the process handle is
    /// released at once. Portable installs also get --multi.
    /// </summary>
    public static void Open(ObsInstallation installation)
    {
        var info = new ProcessStartInfo(installation.Executable)
        {
            WorkingDirectory = Path.GetDirectoryName(installation.Executable),
            UseShellExecute = true,
            WindowStyle = ProcessWindowStyle.Normal
        };
        if (installation.Portable)
        {
            info.ArgumentList.Add("--portable");
            info.ArgumentList.Add("--multi");
        }
        using var _ = Process.Start(info) ?? throw new ObsException("OBS could not be opened.");
    }
}
