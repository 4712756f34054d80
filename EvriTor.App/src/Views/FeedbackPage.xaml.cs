/*
 * Lets the signed-in account write a support or feedback report, keep it as a local draft, send
 * it, and list or delete reports already sent. On load the owner and any saved draft are copied
 * into the controls with loading set, so change events don't refresh a half-filled form. Refresh
 * then rebuilds the character count, send preview, Send button state and sent list from the
 * controls. Sending validates, saves the draft, then sends; leaving the page saves a non-blank
 * description as a draft. Every outcome is shown in the single SendStatus bar.
 */
using EvriTor.Core.Accounts;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System.CodeDom.Compiler;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace EvriTor.App.Views;

/// <summary>Signed-in support and feedback reports, and submitted-feedback history.</summary>
public sealed partial class FeedbackPage : Page
{
    /// <summary>
    /// Display labels, read by the combo box position and by a category's position in
    /// FeedbackReports.Categories, so the two lists are used as parallel.
    /// </summary>
    private static readonly string[] Labels = ["Bug", "Feature request", "Support", "Other"];

    /// <summary>Version from the running assembly.</summary>
    static string AppVersion =>
        Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "unknown";

    readonly MainWindow window;
    /// <summary>
    /// Account the page works for, read on load; null disables Send and empties the sent list.
    /// </summary>
    string? owner;
    /// <summary>
    /// loading stops OnChanged from refreshing while code fills controls; sending keeps Send
    /// disabled during a send.
    /// </summary>
    bool loading, sending;

    public FeedbackPage(MainWindow window, bool preferFeatureRequest = false)
    {
        this.window = window;
        InitializeComponent();
        // IndexOf gives 1 here, so the box opens on the second category.
        if(preferFeatureRequest)
            CategoryBox.SelectedIndex = Array.IndexOf(Labels, "Feature request");
    }

    async void OnReplayTutorial(object sender, RoutedEventArgs args) =>
        await window.StartTutorialAsync(manual: true);

    /// <summary>
    /// No selection gives SelectedIndex -1, which is clamped to 0, the first category.
    /// </summary>
    FeedbackDraft Current => new(FeedbackReports.Categories[Math.Max(0, CategoryBox.SelectedIndex)],
        DescriptionBox.Text, ContactBox.IsChecked == true);

    void OnLoaded(object sender, RoutedEventArgs args)
    {
        owner = window.AccountOwner();
        loading = true;
        try
        {
            if(owner is not null)
            {
                // An unreadable draft is reported in place rather than
                // thrown into a stale page.
                var draft = window.Feedback.Draft(owner);
                if(draft is not null)
                {
                    // A saved category that is no longer listed gives IndexOf -1, clamped to the
                    // first entry.
                    CategoryBox.SelectedIndex = Math.Max(0,
                        Array.IndexOf(FeedbackReports.Categories, draft.Category));
                    DescriptionBox.Text = draft.Description;
                    ContactBox.IsChecked = draft.MayContact;
                    if(window.Feedback.HasUnsent(owner))
                        Show(InfoBarSeverity.Warning, "Not sent",
                            "Your report is saved on this PC. Select Send to try again.");
                }
            }
        }
        catch(Exception ex)
        {
            Show(InfoBarSeverity.Error, "Couldn't load your draft", ex.Message);
        }
        finally { loading = false; }
        Refresh();
    }

    void OnUnloaded(object sender, RoutedEventArgs args) => SaveDraft();

    /// <summary>Keep the unsent report as a local draft.</summary>
    void SaveDraft()
    {
        // A blank description writes nothing.
        if(owner is null || string.IsNullOrWhiteSpace(DescriptionBox.Text)) return;
        try { window.Feedback.SaveDraft(owner, Current, AppVersion); }
        catch { /* never lose navigation over an unsaved local draft */ }
    }

    void OnChanged(object sender, RoutedEventArgs args) { if(!loading) Refresh(); }

    void Refresh()
    {
        // Selection/text events can fire while the page is partially built,
        // before the controls exist.
        if(CharacterCount is null || SendPreview is null) return;
        var draft = Current;
        // A 1234-character description shows "1,234 / 4,000"; nothing here enforces the limit.
        CharacterCount.Text = $"{draft.Description.Length:N0} / 4,000";
        SendPreview.Text =
            $"Type: {Labels[Math.Max(0, CategoryBox.SelectedIndex)]} · your description · EvriTor {AppVersion} · " +
            (draft.MayContact ? "you may be contacted by email" : "no follow-up contact") + " · your account ID";
        SendButton.IsEnabled = !sending && owner is not null && !string.IsNullOrWhiteSpace(draft.Description);
        // The cast gives the empty collection expression a type to match Sent's result.
        var sent = owner is null ? (IReadOnlyList<SentReport>)[] : window.Feedback.Sent(owner);
        SentList.ItemsSource = sent.Select(report => new SentItem(report.Id,
            $"{Labels[Math.Max(0, Array.IndexOf(FeedbackReports.Categories, report.Category))]} · " +
            $"sent {report.AcceptedAt.ToLocalTime():MMM d, h:mm tt}")).ToList();
        SentCard.Visibility = sent.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    async void OnSend(object sender, RoutedEventArgs args)
    {
        if(owner is null) return;
        var draft = Current;
        // Refreshing right after setting sending disables Send before the await, so a second click
        // can't start another send.
        sending = true; Refresh(); SendStatus.IsOpen = false;
        try
        {
            FeedbackReports.Validate(draft, AppVersion);
            // Saving before the network call keeps the report on this PC if sending fails, which
            // the AccountRecordsException message relies on.
            window.Feedback.SaveDraft(owner, draft, AppVersion);
            await window.Feedback.SendAsync(owner, draft, AppVersion);
            // Clearing under loading skips per-change refreshes; the finally block refreshes once.
            loading = true;
            DescriptionBox.Text = "";
            ContactBox.IsChecked = false;
            loading = false;
            Show(InfoBarSeverity.Success, "Sent",
                "Thanks — the EvriTor team received your report.");
        }
        catch(ArgumentException ex) { Show(InfoBarSeverity.Warning, "Check your report", ex.Message); }
        catch(AccountRecordsException ex) { Show(InfoBarSeverity.Warning, "Not sent", ex.Message + " Your report is saved on this PC. Select Send to try again."); }
        catch(Exception ex) { Show(InfoBarSeverity.Error, "Not sent", ex.Message); }
        finally { sending = false; Refresh(); }
    }

    async void OnDeleteReport(object sender, RoutedEventArgs args)
    {
        if(owner is null) return;
        // The clicked button's Tag must hold the report id as a string, otherwise nothing happens.
        if((sender as Button)?.Tag is not string id) return;
        var confirmation = await new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Delete this report?",
            Content = "The EvriTor team will no longer be able to read it.",
            PrimaryButtonText = "Delete", CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close
        }.ShowAsync();
        // Close is the default button, so Enter cancels rather than deletes.
        if(confirmation != ContentDialogResult.Primary) return;
        try
        {
            await window.Feedback.DeleteAsync(owner, id);
            Show(InfoBarSeverity.Success, "Deleted", "The report was removed from your account.");
        }
        catch(Exception ex) { Show(InfoBarSeverity.Warning, "Couldn't delete the report", ex.Message); }
        // Runs after success or failure so the sent list reflects whatever the account now holds.
        Refresh();
    }

    void Show(InfoBarSeverity severity, string title, string message)
    {
        SendStatus.Severity = severity; SendStatus.Title = title;
        SendStatus.Message = message; SendStatus.IsOpen = true;
    }
}

/// <summary>
/// Row for SentList: Id feeds deletion and Label is the text built in Refresh.
/// </summary>
public sealed class SentItem(string id, string label)
{
    public string Id { get; } = id;
    public string Label { get; } = label;
}
