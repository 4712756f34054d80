/*
 * Connects the app to Streamlabs Desktop through the IObsSetupHost contract. It finds running
 * processes by comparing each one's full executable path, launches the configured executable,
 * brings the main window forward, and attaches a capture backend built on a Streamlabs connection.
 * ConnectAsync opens the connection, optionally runs StreamlabsSetup.PrepareAsync, subscribes to
 * replay-buffer file-write events, then hands the connection to window.Capture. Nulling the local
 * after the hand-off means the finally block disposes the connection only when setup stops before
 * attaching. Restarting is not supported, and RequestClose always throws to ask the user to close
 * the app.
 */
namespace EvriTor.App;

using EvriTor.Core;
using EvriTor.Core.Clips;
using EvriTor.Core.Obs;
using EvriTor.Core.Streamlabs;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

internal sealed class StreamlabsSetupHost : IObsSetupHost
{
    private MainWindow window;
    private CaptureAppInstallation installation;
    /// <summary>
    /// Read once in the constructor, so a later change to the StreamlabsOutput setting does not
    /// affect this instance.
    /// </summary>
    private readonly StreamlabsOutputOrientation orientation;

    public StreamlabsSetupHost(MainWindow window, CaptureAppInstallation installation)
    {
        this.window = window;
        this.installation = installation;
        orientation = this.window.Settings.StreamlabsOutput;
    }

    public string AppName => "Streamlabs";
    public bool SupportsRestart => false;
    public bool IsStartupError(Exception error) =>
        error is StreamlabsNotReadyException || error is TimeoutException;
    public bool HasProfile => true;
    public bool ConnectionDisabled => false;
    public string RunningIdentity => null;
    public bool Running => MatchingProcesses().Any();
    /// <summary>
    /// Matches by process name first, then by case-insensitive full path, so a same-named
    /// executable elsewhere does not count. Processes whose MainModule cannot be read are skipped
    /// through the caught exceptions. The list is built eagerly, so each Process is disposed before
    /// the caller iterates.
    /// </summary>
    private IEnumerable<int> MatchingProcesses()
    {
        List<int> ids = new();
        foreach (Process process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(installation.Executable)))
        {
            using (process)
            {
                try
                {
                    if (string.Equals(process.MainModule?.FileName, installation.Executable, StringComparison.OrdinalIgnoreCase))
                    {
                        ids.Add(process.Id);
                    }
                }
                catch (InvalidOperationException) { }
                catch (System.ComponentModel.Win32Exception) { }
            }
        }

        return ids;
    }

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(WindowCallback callback, IntPtr parameter);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr handle, out uint processId);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(IntPtr handle, StringBuilder text, int count);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr handle, int command);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr handle);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr handle);

    public void Open()
    {
        // Checking the file first gives a clear message instead of a launch failure from the
        // shell.
        if (!File.Exists(installation.Executable))
        {
            throw new ObsException(
                "Streamlabs was not found. Install Streamlabs Desktop or choose its application.");
        }

        using Process process = Process.Start(new ProcessStartInfo(installation.Executable)
        {
            UseShellExecute = true,
            WorkingDirectory = Path.GetDirectoryName(installation.Executable)!,
            WindowStyle = ProcessWindowStyle.Normal
        }) ?? throw new ObsException("Streamlabs could not be opened.");
    }

    public void PrepareAndOpen() => Open();

    /// <summary>
    /// Always throws, whatever identity is passed, so setup must wait for the user to close
    /// Streamlabs.
    /// </summary>
    public void RequestClose(string expectedIdentity) =>
        throw new ObsException("Close Streamlabs yourself when it is safe, then retry setup.");

    public async Task ConnectAsync() => await ConnectAsync(prepare: false);

    public Task<ObsPreparation> PrepareRunningAsync() =>
        ConnectAsync(prepare: true);

    public Task<ObsPreparation> PrepareRunningAsync(CancellationToken cancellationToken) =>
        ConnectAsync(prepare: true, cancellationToken);

    private async Task<ObsPreparation> ConnectAsync(
        bool prepare,
        CancellationToken cancellationToken = default)
    {
        StreamlabsConnection connection =
            await StreamlabsConnection.ConnectAsync("slobs", cancellationToken);
        try
        {
            if (prepare)
            {
                ObsPreparation prepared = await StreamlabsSetup.PrepareAsync(
                    connection,
                    Path.Combine(App.Paths.Root, "StreamlabsBackups"),
                    orientation,
                    cancellationToken);
                // Any result other than Ready returns before subscribing or attaching, and the
                // finally block disposes the still-owned connection.
                if (prepared != ObsPreparation.Ready)
                {
                    return prepared;
                }
            }

            // Subscribing happens before the connection is handed to the backend.
            await connection.SubscribeAsync(
                "StreamingService",
                "replayBufferFileWrite",
                cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            await window.Capture.AttachAsync(new StreamlabsCaptureBackend(
                connection,
                orientation,
                MediaClipValidator.ReadVideoDimensionsAsync));
            // From here window.Capture owns the connection, and clearing the local keeps the
            // finally block from disposing it.
            connection = null;
            // Cancellation that arrives after attaching is undone by detaching before the
            // cancellation exception is thrown.
            if (cancellationToken.IsCancellationRequested)
            {
                await window.Capture.DetachAsync();
                cancellationToken.ThrowIfCancellationRequested();
            }

            // The executable path is saved only after a successful attach, never for a failed or
            // cancelled setup.
            await window.UpdateSettingsAsync(current =>
                current with { StreamlabsExecutable = installation.Executable });
            return ObsPreparation.Ready;
        }
        finally
        {
            if (connection is not null)
            {
                await connection.DisposeAsync();
            }
        }
    }

    public void Show()
    {
        // A set gives cheap membership checks for every window that EnumWindows visits.
        var ids = MatchingProcesses().ToHashSet();
        IntPtr target = IntPtr.Zero;
        // Returning true continues enumeration, and returning false stops at the first visible
        // window that a matching process owns with a title starting "Streamlabs".
        EnumWindows((handle, _) =>
        {
            GetWindowThreadProcessId(handle, out uint ownerId);
            if (!ids.Contains((int)ownerId) || !IsWindowVisible(handle))
            {
                return true;
            }

            StringBuilder title = new(512);
            GetWindowText(handle, title, title.Capacity);
            if (!title.ToString().StartsWith("Streamlabs", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            target = handle;
            return false;
        }, 0);
        // No qualifying window means the process exists but has not yet shown its main window.
        if (target == IntPtr.Zero)
        {
            throw new ObsException(
                "Streamlabs is still opening. Check its taskbar or tray icon, then retry.");
        }
        _ = ShowWindow(target, 9);
        _ = SetForegroundWindow(target);
        // Visibility is checked again after ShowWindow, because the window can stay hidden.
        if (!IsWindowVisible(target))
        {
            throw new ObsException("Open Streamlabs from its taskbar or tray icon.");
        }
    }

    /// <summary>
    /// Signature for the EnumWindows callback; the lambda passed to it is used only during that
    /// synchronous call.
    /// </summary>
    private delegate bool WindowCallback(IntPtr window, IntPtr parameter);
}
