/*
 * Shows a small window while AppUpdates prepares the launch, mirroring its status text and
 * download percentage. RunAsync subscribes Refresh to Changed, activates the window and awaits
 * PrepareLaunchAsync with a token that cancels after ten minutes or when the user closes the
 * window. Finish must follow; it disposes the token source and closes the window unless the user
 * already did.
 */
using EvriTor.Core.Updates;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System.Threading;
using WinRT.Interop;

namespace EvriTor.App;

internal sealed class StartupUpdateWindow : Window
{
    readonly AppUpdates updates;
    readonly CancellationTokenSource cancellation = new(TimeSpan.FromMinutes(10));
    readonly TextBlock status = new() { TextWrapping = TextWrapping.WrapWholeWords };
    readonly ProgressBar progress = new() { Minimum = 0, Maximum = 100, IsIndeterminate = true };
    bool finished;
    public bool WasClosed { get; private set; }
    public StartupUpdateWindow(AppUpdates updates)
    {
        this.updates = updates;
        Title = "EvriTor · Updating";
        var panel = new StackPanel { Padding = new Thickness(24), Spacing = 16 };
        panel.Children.Add(new TextBlock { Text = "Preparing EvriTor", FontSize = 24 });
        panel.Children.Add(status);
        panel.Children.Add(progress);
        Content = panel;
        AppWindow.Resize(new(480, 230));
        // Once Finish has set finished, closing is ignored; an earlier close records WasClosed and
        // cancels the pending preparation.
        Closed += (_, _) => { if (finished) return; WasClosed = true; cancellation.Cancel(); };
        Refresh();
    }
    public async Task<bool> RunAsync()
    {
        updates.Changed += Refresh;
        Activate();
        try { return await updates.PrepareLaunchAsync(cancellation.Token); }
        finally { updates.Changed -= Refresh; }
    }
    void Refresh()
    {
        // Changed may fire off the UI thread, so Refresh re-posts itself to the window's
        // dispatcher before touching any control.
        if (!DispatcherQueue.HasThreadAccess) { DispatcherQueue.TryEnqueue(Refresh); return; }
        status.Text = updates.Status == "Not checked yet." ? "Checking for updates…" : updates.Status;
        // A null percent means no download progress is known, so the bar stays indeterminate and
        // keeps its previous value.
        progress.IsIndeterminate = updates.DownloadPercent == null;
        if (updates.DownloadPercent is { } percent) progress.Value = percent;
    }
    public void Finish()
    {
        finished = true;
        cancellation.Dispose();
        if (!WasClosed) Close();
    }
}
