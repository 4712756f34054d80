/*
 * Checks run in order against one window, and each failed Check throws an IOException that ends
 * the run. The shell is checked first without access: the admin tab is hidden, and opening admin
 * analytics leaves the frame unchanged. A separate AdminWorkspace over the Fixture is then bound,
 * access-checked and given to a new AdminPage placed in the frame. The page's controls are read by
 * name as the search, section switch and denied refresh act on it. Leaving for home must clear the
 * page. The shell must still have no access, and result.json is written last.
 */
using System.Text.Json;
using EvriTor.App.Views;
using EvriTor.Core.Admin;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;

namespace EvriTor.App;

/// <summary>
/// Checks that a smoke session has no admin analytics, then drives the real admin page over a
/// fixture report service: rendering, user search, errors, a denied refresh and unloading.
/// </summary>
internal static class AdminIntegrationTest
{
    public static async Task RunAsync(MainWindow window, Frame frame, string directory)
    {
        var adminTab = (ToggleButton)((FrameworkElement)window.Content).FindName("AdminTab");
        // The hidden tab and Allowed are both required, so shell access showing through either one
        // fails the run.
        Check(adminTab.Visibility != Visibility.Visible && !window.Admin.Allowed, "Smoke session gained admin capability.");
        var currentContent = frame.Content;
        window.OpenAdminAnalytics("users");
        // Comparing the frame's content by reference catches any navigation, even to an
        // equal-looking page.
        Check(ReferenceEquals(currentContent, frame.Content), "Unauthorized shell navigation opened admin analytics.");
        Fixture fixture = new();
        using AdminWorkspace workspace = new(fixture);
        // Access is bound and checked before the page is created, so the page starts from a
        // workspace that has already been checked.
        workspace.Bind("fixture-admin"); await workspace.CheckAccessAsync();
        AdminPage page = new(window, workspace);
        // The 250 ms delay gives layout and the first report time to settle before ActualWidth and
        // item counts are read.
        frame.Content = page; await Task.Delay(250);
        // The two users expected here are the fixture's alpha and beta entries.
        Check(page.ActualWidth > 0 && Control<ItemsControl>(page, "MetricList").Items.Count == 9 && Control<ItemsControl>(page, "UserList").Items.Count == 2,
            "The admin report did not render.");
        // Tickets and Work belong to the window's own workspace only.
        Check(Control<Button>(page, "TicketsButton").Visibility != Visibility.Visible, "A fixture workspace exposed admin tickets.");
        // "beta" matches only the second fixture user, so one row remains on a single page.
        Control<TextBox>(page, "SearchBox").Text = "beta";
        Check(Control<ItemsControl>(page, "UserList").Items.Count == 1 && Control<TextBlock>(page, "PageLabel").Text == "Page 1 of 1", "User search did not filter.");
        page.Select("errors");
        // The fixture reports exactly one error, which is why the note must begin "Latest 1 ".
        Check(Control<ItemsControl>(page, "ErrorList").Items.Count == 1 && Control<TextBlock>(page, "ErrorNote").Text.StartsWith("Latest 1 "), "Reported errors did not render.");
        await SmokeTest.SaveScreenshotAsync((FrameworkElement)window.Content, Path.Combine(directory, "admin.png"));
        // Set after the screenshot so the captured page still shows the loaded report; from here
        // every GetReportAsync call throws.
        fixture.Denied = true;
        // The click goes through the button's automation peer, as a user click would, and the 100
        // ms delay lets the asynchronous refresh fail first.
        Invoke(Control<Button>(page, "RefreshButton")); await Task.Delay(100);
        // A denied refresh revokes access, so Refresh stays off until access is checked again.
        Check(!workspace.Allowed && Control<InfoBar>(page, "Status").IsOpen && !Control<Button>(page, "RefreshButton").IsEnabled,
            "A denied refresh kept admin access.");
        window.OpenHome(); await Task.Delay(100);
        Check(workspace.Report is null && Control<ItemsControl>(page, "UserList").ItemsSource is null && Control<TextBox>(page, "SearchBox").Text.Length == 0,
            "The admin report survived leaving the page.");
        Check(adminTab.Visibility != Visibility.Visible && !window.Admin.Allowed, "Fixture leaked shell access.");
        await File.WriteAllTextAsync(Path.Combine(directory, "result.json"), JsonSerializer.Serialize(new { AdminHidden = true, Report = true, Search = true, Errors = true, Denied = true, Unload = true }));
    }

    /// <summary>
    /// A name that isn't found returns null, so the caller's next member access throws rather than
    /// Check reporting the message.
    /// </summary>
    private static T Control<T>(FrameworkElement page, string name) where T : FrameworkElement => (T)page.FindName(name);
    private static void Invoke(Button button) => ((IInvokeProvider)new ButtonAutomationPeer(button).GetPattern(PatternInterface.Invoke)).Invoke();
    private static void Check(bool value, string message) { if (!value) throw new IOException(message); }

    /// <summary>Grants access to any owner and answers a fixed report, or "denied" once Denied is set.</summary>
    private sealed class Fixture : IAdminService
    {
        internal bool Denied { get; set; }
        public Task CheckAccessAsync(string owner, CancellationToken token = default) => Task.CompletedTask;
        public Task<AdminReport> GetReportAsync(string owner, string range, CancellationToken token = default)
        {
            if (Denied) throw new AdminException("denied", "This account no longer has admin access.");
            var now = DateTimeOffset.UtcNow;
            AdminSection ready = new("ready", false, null);
            return Task.FromResult(new AdminReport
            {
                Configured = true,
                AsOf = now,
                Range = new(now.AddDays(-1), now),
                Summary = new(3, 2, 5, 4, 1, 1, 0, 1, 0, 2),
                Directory = new(true, 2, false),
                Users =
                [
                    new("uid-alpha", true, "alpha@example.com", "Alpha", "active", now, "1.0.0", null, "ready"),
                    new("uid-beta", true, "beta@example.com", "Beta", "active", now, "1.0.0", null, "ready")
                ],
                Errors = [new("error-1", "crash", now, "uid-alpha", "alpha@example.com", "Alpha", "1.0.0", "crash", "Synthetic crash", "Synthetic details", false)],
                ErrorLimit = 50,
                Sections = new() { ["summary"] = ready, ["users"] = ready, ["errors"] = ready }
            });
        }
    }
}
