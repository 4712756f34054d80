/*
 * Finds, prepares, shows, connects to and closes the user's OBS for the setup steps. Each process
 * check enumerates obs64 processes and, where the path matters, compares the main module path with
 * the installation's executable, ignoring case. RequestClose depends on an identity string taken
 * earlier from RunningIdentity. PrepareRunningAsync rewrites profile parameters over an OBS
 * websocket connection, backing up earlier values first, and calls ConnectAsync when no restart is
 * needed. Show locates the OBS top-level window through user32 calls and brings it to the front.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using EvriTor.Core;
using EvriTor.Core.Clips;
using EvriTor.Core.Obs;

namespace EvriTor.App;

// Backs every OBS step offered to the user. Each action rechecks the exact OBS process it targets
// and asks OBS to close through its normal window. OBS remains responsible for saving, prompting
// about unsaved work, or refusing the close.
internal sealed class ObsSetupHost(MainWindow window, ObsInstallation installation) : IObsSetupHost
{
    public bool Running
    {
        get
        {
            // For a non-portable install, any obs64 process counts. A portable install counts only
            // when the process runs this installation's executable. A process whose module path
            // can't be read (Win32Exception) is skipped. Every Process object is disposed.
            bool running = false;
            foreach (Process process in Process.GetProcessesByName("obs64"))
            {
                using (process)
                {
                    if (!installation.Portable)
                    {
                        running = true;
                        continue;
                    }
                    try
                    {
                        if (string.Equals(process.MainModule?.FileName, installation.Executable, StringComparison.OrdinalIgnoreCase))
                            running = true;
                    }
                    catch (Win32Exception) { }
                }
            }

            return running;
        }
    }

    public bool HasProfile
    {
        get
        {
            // ProfileFile's result is discarded; only whether it throws ObsException decides the
            // answer.
            try { ObsSetup.ProfileFile(installation.ConfigDirectory); return true; }
            catch (ObsException) { return false; }
        }
    }

    public bool ConnectionDisabled
    {
        get
        {
            // A missing websocket config counts as disabled, as does a missing or false
            // server_enabled. Malformed JSON, or a server_enabled that is not a boolean, throws
            // rather than answering.
            string path = Path.Combine(installation.ConfigDirectory, "plugin_config", "obs-websocket", "config.json");
            if (!File.Exists(path)) return true;
            using JsonDocument document = JsonDocument.Parse(File.ReadAllText(path));
            return !document.RootElement.TryGetProperty("server_enabled", out JsonElement enabled) || !enabled.GetBoolean();
        }
    }

    public string? RunningIdentity
    {
        get
        {
            // The identity is "processId:startTicks" in UTC ticks, for example "4120:<ticks>".
            // Returns null when two matching processes exist or when any process's module can't be
            // read. A process that exits mid-check (InvalidOperationException) is skipped.
            string? first = null;
            foreach (Process process in Process.GetProcessesByName("obs64"))
            {
                using (process)
                {
                    try
                    {
                        if (!string.Equals(process.MainModule?.FileName, installation.Executable, StringComparison.OrdinalIgnoreCase))
                            continue;
                        if (first is not null) return null;
                        first = $"{process.Id}:{process.StartTime.ToUniversalTime().Ticks}";
                    }
                    catch (Win32Exception) { return null; }
                    catch (InvalidOperationException) { }
                }
            }

            return first;
        }
    }

    // Sends the same normal window request a user would send; OBS may still save, prompt, or refuse.
    // The saved identity confirms this still names the same running OBS process.
    public void RequestClose(string expectedIdentity)
    {
        if (RunningIdentity != expectedIdentity)
            throw new ObsException("OBS changed. Check setup before restarting it.");
        // Bringing the window forward first lets any OBS dialog be seen. Show throws IOException
        // if the window can't be found.
        Show(installation);
        Process process = Process.GetProcessById(int.Parse(expectedIdentity.Split(':')[0]));
        try
        {
            // Reading Handle opens the process, so the same process object stays in hand while its
            // path and start time are checked again against the saved identity.
            _ = process.Handle;
            if (!string.Equals(process.MainModule?.FileName, installation.Executable, StringComparison.OrdinalIgnoreCase) ||
                $"{process.Id}:{process.StartTime.ToUniversalTime().Ticks}" != expectedIdentity)
                throw new ObsException("OBS changed. Check setup before restarting it.");
            // CloseMainWindow only posts the close request. A false result means there was no main
            // window to ask, for example while a modal dialog owns the process.
            if (!process.CloseMainWindow()) throw new ObsException("Could not ask OBS to close. Finish any OBS dialog, then retry or close it yourself.");
        }
        finally { process.Dispose(); }
    }

    private static string BackupDirectory => Path.Combine(App.Paths.Root, "ObsBackups");

    public void Open() => ObsSetup.Open(installation);

    public void PrepareAndOpen()
    {
        // The running check is handed over as a delegate so that PrepareStopped can re-evaluate it
        // while it works.
        new ObsSetup(BackupDirectory, () => Running).PrepareStopped(installation);
        Open();
    }

    // Loads the config OBS itself generated.
    public async Task ConnectAsync()
    {
        ObsCredentials credentials = ObsSetup.ReadCredentials(installation.ConfigDirectory);
        // The capture session is read before any await, so it is the one attached even if the
        // window's Capture changes meanwhile.
        CaptureSession capture = window.Capture;
        ObsConnection connection = await ObsConnection.ConnectAsync(credentials.Port, credentials.Password);
        await capture.AttachAsync(connection);
        // The executable is saved to settings only after attaching succeeds, so a failed
        // connection leaves the settings unchanged.
        await window.UpdateSettingsAsync(current => current with { ObsExecutable = installation.Executable });
    }

    public async Task<ObsPreparation> PrepareRunningAsync()
    {
        ObsCredentials credentials = ObsSetup.ReadCredentials(installation.ConfigDirectory);
        ObsConnection connection = await ObsConnection.ConnectAsync(credentials.Port, credentials.Password);
        try
        {
            async Task<string> profile(string category, string name)
            {
                JsonElement response = await connection.RequestAsync("GetProfileParameter", new { parameterCategory = category, parameterName = name });
                // A null current value falls back to OBS's default for that parameter.
                return response.GetProperty("parameterValue").GetString() ?? response.GetProperty("defaultParameterValue").GetString()!;
            }
            // Each value that changes is first kept in ObsBackups, as a clip-length change keeps
            // its earlier length, so the user's own setting can be restored.
            async Task set(string section, string name, string value)
            {
                string earlier = await profile(section, name);
                if (earlier != value)
                    await ObsReplayLength.BackupProfileParameterAsync(BackupDirectory, section, name, earlier, "profile-parameter", CancellationToken.None);
                // The value is written even when it already matches. Only the backup is skipped.
                await connection.RequestAsync("SetProfileParameter", new { parameterCategory = section, parameterName = name, parameterValue = value });
            }
            string streamAudioEncoder = (await profile("SimpleOutput", "StreamAudioEncoder")).Trim().ToLowerInvariant();
            // The earlier values are read before any change. OBS builds its replay output when it
            // starts, so a replay buffer that was off in the active output mode, or the audio
            // encoder changed below, takes effect only after a restart.
            string section = await ObsReplayLength.OutputCategoryAsync(connection, CancellationToken.None);
            // Ready needs RecRB already "true" or "1" in the active output section and a non-opus
            // encoder. For example, RecRB "false" in AdvOut gives RestartRequired even though it
            // is set below.
            ObsPreparation preparation = await profile(section, "RecRB") is "true" or "1" && streamAudioEncoder != "opus"
                ? ObsPreparation.Ready : ObsPreparation.RestartRequired;
            if (streamAudioEncoder == "opus")
            {
                await set("SimpleOutput", "StreamAudioEncoder", "aac");
                // When the encoder is switched away from opus, AdvOut's TrackType is set to "1" as
                // well.
                await set("AdvOut", "TrackType", "1");
            }
            // OBS reads RecRBSize in megabytes, as the Streamlabs setup also writes it.
            string size = ObsSetup.ActiveLoopMegabytes.ToString();
            // Both the simple and advanced output sections are written whichever one is active, so
            // switching output mode later keeps the replay buffer settings.
            await set("SimpleOutput", "RecRB", "true"); await set("SimpleOutput", "RecRBTime", ObsSetup.ActiveLoopSeconds.ToString());
            await set("AdvOut", "RecRB", "true"); await set("AdvOut", "RecRBTime", ObsSetup.ActiveLoopSeconds.ToString()); await set("AdvOut", "RecRBSize", size);
            // A ready OBS is attached to capture here, as the Streamlabs host does, so setup ends connected.
            if (preparation == ObsPreparation.Ready) await ConnectAsync();
            return preparation;
        }
        finally { await connection.DisposeAsync(); }
    }

    public static void Show(ObsInstallation installation)
    {
        foreach (Process process in Process.GetProcessesByName("obs64"))
        {
            using (process)
            {
                try
                {
                    if (!string.Equals(process.MainModule?.FileName, installation.Executable, StringComparison.OrdinalIgnoreCase)) continue;
                    IntPtr handle = 0;
                    // The callback returns false to stop enumeration at the first window of this
                    // process whose title begins with "OBS ".
                    EnumWindows((candidate, _) =>
                    {
                        GetWindowThreadProcessId(candidate, out uint owner);
                        if (owner != process.Id) return true;
                        StringBuilder title = new(512);
                        GetWindowText(candidate, title, title.Capacity);
                        if (!title.ToString().StartsWith("OBS ", StringComparison.Ordinal)) return true;
                        handle = candidate;
                        return false;
                    }, 0);
                    if (handle == 0) throw new IOException("OBS is still opening. Try Show OBS again in a moment.");
                    // 9 is the Win32 restore command, which un-minimizes the window before it is
                    // brought to the foreground.
                    ShowWindow(handle, 9);
                    SetForegroundWindow(handle);
                    if (!IsWindowVisible(handle)) throw new IOException("OBS could not be shown. Open it from the Windows taskbar.");
                    // Only the first matching process is shown. A process whose module can't be
                    // read is skipped and the next one is tried.
                    return;
                }
                catch (Win32Exception) { }
            }
        }
        throw new IOException("OBS is not running. Use the main button to open it.");
    }

    /// <summary>
    /// These user32 imports are used only by Show.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool EnumWindows(WindowCallback callback, IntPtr parameter);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr handle, out uint processId);
    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int GetWindowText(IntPtr handle, StringBuilder text, int count);
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr handle, int command);
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr handle);
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr handle);
    private delegate bool WindowCallback(IntPtr handle, IntPtr parameter);
}
