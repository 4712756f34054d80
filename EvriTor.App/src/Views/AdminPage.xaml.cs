/*
 * Shows an admin report in three tabs: overview metrics, a searchable paged user list and recent
 * errors, all read from the AdminWorkspace's current report. While loaded, the page listens to
 * change events from the workspace and the window's admin work object. Each event rebuilds every
 * list from state.Report. LoadAsync asks the workspace to refresh for the chosen range, while
 * search and paging only re-filter the report already held. Unloading unsubscribes, clears the
 * report and blanks the controls.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using EvriTor.Core;
using EvriTor.Core.Admin;

namespace EvriTor.App.Views;

public sealed partial class AdminPage : Page
{
    private readonly MainWindow window;
    private readonly AdminWorkspace state;
    /// <summary>
    /// True only between Loaded and Unloaded; RefreshView and LoadAsync do nothing while it is
    /// false, so a late event cannot repopulate a page that has been torn down.
    /// </summary>
    private bool active;
    /// <summary>
    /// Zero-based user page index; it is reset on reload or a new search and pulled back into range
    /// by RefreshUsers.
    /// </summary>
    private int page;
    private const int PageSize = 50;
    private sealed record AdminMetric(string Label, string Value);
    /// <summary>
    /// Uses the window's own workspace; supplying any other workspace through the internal
    /// constructor hides the tickets and work buttons in RefreshView.
    /// </summary>
    public AdminPage(MainWindow window) : this(window, window.Admin) { }
    internal AdminPage(MainWindow window, AdminWorkspace state)
    {
        this.window = window;
        this.state = state;
        InitializeComponent();
    }
    private async void OnLoaded(object sender, RoutedEventArgs args)
    {
        active = true;
        state.Changed += RefreshView;
        window.AdminWork.Changed += RefreshView;
        RefreshView();
        await LoadAsync();
    }
    private void OnUnloaded(object sender, RoutedEventArgs args)
    {
        active = false;
        state.Changed -= RefreshView;
        window.AdminWork.Changed -= RefreshView;
        state.ClearReport();
        UserList.ItemsSource = ErrorList.ItemsSource = MetricList.ItemsSource = null;
        SearchBox.Text = "";
        Status.IsOpen = false;
        UserNote.Text = ErrorNote.Text = SummaryNote.Text = Freshness.Text = "";
    }
    private async Task LoadAsync()
    {
        // Leaves the current report untouched when the page is unloaded, the app is unusable or
        // admin access is not allowed.
        if (!active || !window.CanUseApp || !state.Allowed)
            return;
        page = 0;
        // Clamping keeps the index at 0–3, so a cleared selection (-1) falls back to the first
        // range.
        await state.RefreshAsync(AdminClient.Ranges[Math.Clamp(RangeBox.SelectedIndex, 0, 3)]);
    }
    private async void OnRefresh(object sender, RoutedEventArgs args) => await LoadAsync();
    private async void OnRangeChanged(object sender, SelectionChangedEventArgs args)
    { if (active) await LoadAsync(); }
    private void OnSearch(object sender, TextChangedEventArgs args)
    {
        page = 0;
        if (active)
            RefreshUsers();
    }
    private void OnPrevious(object sender, RoutedEventArgs args)
    { page = Math.Max(0, page - 1); RefreshUsers(); }
    /// <summary>
    /// This may step past the last page; RefreshUsers clamps it back.
    /// </summary>
    private void OnNext(object sender, RoutedEventArgs args)
    { page++; RefreshUsers(); }
    private void OnTickets(object sender, RoutedEventArgs args) => window.OpenAdminTickets();
    private void OnWork(object sender, RoutedEventArgs args) => window.OpenAdminWork();
    private void OnOverview(object sender, RoutedEventArgs args) => Select("overview");
    private void OnUsers(object sender, RoutedEventArgs args) => Select("users");
    private void OnErrors(object sender, RoutedEventArgs args) => Select("errors");
    /// <summary>
    /// Any other name unchecks every tab and collapses every panel.
    /// </summary>
    internal void Select(string tab)
    {
        OverviewTab.IsChecked = tab == "overview"; UsersTab.IsChecked = tab == "users";
        ErrorsTab.IsChecked = tab == "errors";
        OverviewPanel.Visibility = tab == "overview" ? Visibility.Visible : Visibility.Collapsed;
        UsersPanel.Visibility = tab == "users" ? Visibility.Visible : Visibility.Collapsed;
        ErrorsPanel.Visibility = tab == "errors" ? Visibility.Visible : Visibility.Collapsed;
    }
    private void RefreshView()
    {
        if (!active)
            return;
        // Both buttons appear only when this page shows the window's own workspace and the admin
        // work object reports access.
        TicketsButton.Visibility = WorkButton.Visibility = ReferenceEquals(state,
            window.Admin) && window.AdminWork.HasAccess ? Visibility.Visible : Visibility.Collapsed;
        var report = state.Report;
        Busy.IsActive = state.Loading;
        RefreshButton.IsEnabled = state.Allowed && !state.Loading;
        // A workspace error wins; otherwise a report marked as not configured gets the connection
        // message, and an empty message closes the bar.
        Status.Message = state.Error ?? (report is { Configured: false }
            ? "Current-app reporting is not connected. Ask the site owner to check its reporting connection."  : "");
        Status.IsOpen = !string.IsNullOrEmpty(Status.Message);
        // Without an AsOf time, the line falls back to a loading or refresh hint depending on
        // state.Loading.
        Freshness.Text = report?.AsOf is { } fetched
            ? $"Read {fetched.ToLocalTime():MMM d, h:mm:ss tt} · period {report.Range?.Start:MMM d, HH:mm} – {report.Range?.End:MMM d, HH:mm} UTC"
            : state.Loading ? "Loading current-app reports…" : "Refresh to read current-app reports.";
        var metrics = new List<AdminMetric>();
        if (report?.Ready("summary") == true && report.Summary is { } summary)
        {
            // The directory entry shows the count when available, "Unknown" when available without
            // a count, and "Unavailable" otherwise. If the summary is not ready, the metric list
            // stays empty.
            metrics.AddRange([
                new("Reporting active accounts", summary.ActiveAccounts.ToString("N0")),
                new("App opens", summary.Launches.ToString("N0")),
                new("Clips created", summary.Clips.ToString("N0")),
                new("Recording searches started", summary.RecordingSearches.ToString("N0")),
                new("Live listening signals", summary.LiveSignals.ToString("N0")),
                new("Crashes reported", summary.Crashes.ToString("N0")),
                new("OBS setup failures", summary.SetupFailures.ToString("N0")),
                new("Analysis limit encounters", summary.LimitEncounters.ToString("N0")),
                new("Directory accounts", report.Directory is { Available: true, Count: { } directory } ? directory.ToString("N0") : report.Directory?.Available == true ? "Unknown" : "Unavailable")]);
            SummaryNote.Text = $"{summary.Reports:N0} reports in this period. Active accounts exclude crash-only activity.";
        }
        else
            SummaryNote.Text = report == null ? "" : "Usage summary unavailable. Try refreshing or choose a shorter period.";
        MetricList.ItemsSource = metrics;
        RefreshUsers();
        ErrorList.ItemsSource = report?.Ready("errors") == true ? report.Errors : null;
        // The errors note distinguishes four cases: no report, section not ready, zero errors, or
        // the loaded count against ErrorLimit.
        ErrorNote.Text = report == null ? "" : !report.Ready("errors") ? "Errors unavailable. Try refreshing or choose a shorter period." : report.Errors.Count == 0 ? "No errors reported in this period." : $"Latest {report.Errors.Count:N0} reported errors, up to {report.ErrorLimit:N0}.";
    }
    private void RefreshUsers()
    {
        var report = state.Report;
        var search = SearchBox.Text;
        // A users section that is not ready is treated as an empty list, which still gives one
        // page.
        var users = report?.Ready("users") == true ? AdminUserDirectory.SearchAndSort(report.Users, search) : Array.Empty<AdminUser>();
        // Ceiling division, for example 120 users gives (120 + 49) / 50 = 3 pages. With 0 users,
        // Math.Max keeps it at 1.
        var pages = Math.Max(1, (users.Count + PageSize - 1) / PageSize);
        // With 3 pages, a page of 5 becomes 2, which shows users 100–119.
        page = Math.Clamp(page, 0, pages - 1);
        UserList.ItemsSource = users.Skip(page * PageSize).Take(PageSize).ToList();
        PreviousButton.IsEnabled = page > 0;
        NextButton.IsEnabled = page + 1 < pages;
        PageLabel.Text = $"Page {page + 1} of {pages}";
        // The note adds a directory remark and, when either the users or the directory list hit a
        // report limit, a truncation warning.
        UserNote.Text = report == null ? "" : !report.Ready("users") ? "Users unavailable. Try refreshing or choose a shorter period."
            : $"{users.Count:N0} matching accounts · A–Z by name. Expand a user for activity, version and feature counts. "
            + (report.Directory?.Available == true ? "Includes directory accounts without observed activity. " : "Account directory unavailable; identities may be unmatched. ")
            + (report.UsersTruncated || report.Directory?.Truncated == true ? "Report limit reached; some users or usage may be missing." : "");
    }
}
