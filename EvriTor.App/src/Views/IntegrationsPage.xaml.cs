/*
 * Lets the user assign, copy and clear a shortcut for each deck command and run a test mode that
 * reports presses without running capture actions. The constructor builds one row per
 * DeckShortcuts.Commands entry; each row's local functions capture its own text box, buttons,
 * status text and command, and re-read shortcut state from the window on every update. OnArm asks
 * the window to enter test mode and resets the press counter, ReportTest counts and describes each
 * press, and FinishTest ends test mode from Done or Escape. RefreshStatus syncs the capture
 * status, the built-in shortcut line and which of Arm and Done is enabled.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using Windows.System;

#pragma warning disable CA1822

namespace EvriTor.App.Views;

#pragma warning disable IDE0060
public sealed partial class IntegrationsPage : Page
{
    private readonly MainWindow window;
    /// <summary>
    /// Presses seen since the last arm; reset in OnArm and pre-incremented in ReportTest, so the
    /// first press reads 1.
    /// </summary>
    private int received;

    internal IntegrationsPage(MainWindow window)
    {
        this.window = window;
        InitializeComponent();
        KeyboardAccelerators.Add(new KeyboardAccelerator { Key = VirtualKey.Escape });
        // Escape is marked handled only while testing; otherwise it stays unhandled and can reach
        // other handlers.
        KeyboardAccelerators[0].Invoked += (_, e) => { if (window.IntegrationTesting) { FinishTest(); e.Handled = true; } };
        foreach (var command in DeckShortcuts.Commands)
        {
            AddRow(command);
        }
        RefreshStatus();
    }

    /// <summary>
    /// Any command other than the first two maps to "End Session".
    /// </summary>
    private static string Title(string command) => command switch
    {
        "start_capture" => "Start Capture",
        "evritor" => "EvriTor",
        _ => "End Session"
    };

    private void AddRow(string command)
    {
        var title = Title(command);
        var row = new StackPanel { Spacing = 6 };
        // Starts with the saved custom shortcut, or empty when none is saved.
        TextBox box = new() { Header = title, PlaceholderText = "Not assigned", MaxLength = 80, Text = window.IntegrationShortcut(command) ?? "" };
        AutomationProperties.SetName(box, title + " shortcut");
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // Save and Clear are disabled when shortcuts aren't editable; Copy's state is set by
        // Refresh instead.
        Button save = new() { Content = "Save", IsEnabled = window.IntegrationShortcutsEditable };
        Button copy = new() { Content = "Copy" };
        Button clear = new() { Content = "Clear", IsEnabled = window.IntegrationShortcutsEditable };
        AutomationProperties.SetName(save, "Save " + title + " shortcut");
        AutomationProperties.SetName(copy, "Copy " + title + " shortcut");
        AutomationProperties.SetName(clear, "Clear " + title + " shortcut");
        TextBlock status = new() { TextWrapping = TextWrapping.Wrap };
        // Polite live setting lets screen readers announce status changes without interrupting.
        AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);
        // A given message overrides the default text, which has three cases: registered
        // ("Registered: " plus keys), nothing saved, or saved but not registered by Windows.
        void Refresh(string? message = null)
        {
            var active = window.IntegrationShortcut(command);
            var registered = window.IntegrationShortcutActive(command);
            // Copy is offered for a registered custom shortcut, or for EvriTor when the built-in
            // shortcut is active.
            copy.IsEnabled = registered || (command == "evritor" && window.DefaultClipShortcutActive);
            status.Text = message ?? (registered ? "Registered: " + active : active is null ? "No custom shortcut assigned." : "Saved but not registered by Windows: " + active);
        }
        // SaveIntegrationShortcut returns an error string or null; on success the box is reloaded
        // with what the window now stores, on failure it keeps the typed text and the error is
        // shown.
        void Save(string? next, string success)
        {
            var error = window.SaveIntegrationShortcut(command, next);
            if (error is null)
            {
                box.Text = window.IntegrationShortcut(command) ?? "";
            }
            Refresh(error ?? success);
        }
        save.Click += (_, _) =>
        {
            // Whitespace-only input never reaches Save; removing a shortcut goes through Clear,
            // which passes null.
            if (string.IsNullOrWhiteSpace(box.Text))
            {
                Refresh("Enter a shortcut, or select Clear to remove it.");
            }
            else
            {
                Save(box.Text, "Shortcut registered. Set the same keys in your device software.");
            }
        };
        clear.Click += (_, _) => Save(null, "Custom shortcut cleared.");
        copy.Click += (_, _) =>
        {
            // Copies the registered custom keys, otherwise the built-in Ctrl+Alt+C, which Refresh
            // only leaves enabled for the EvriTor command.
            var text = window.IntegrationShortcutActive(command) ? window.IntegrationShortcut(command) : "Ctrl+Alt+C";
            // Clipboard failures surfacing as COMException fall back to asking the user to type
            // the keys.
            try { DataPackage package = new(); package.SetText(text ?? ""); Clipboard.SetContent(package); Refresh("Copied " + text + "."); }
            catch (System.Runtime.InteropServices.COMException) { Refresh("Couldn’t copy. Enter the keys shown above manually."); }
        };
        actions.Children.Add(save);
        actions.Children.Add(copy);
        actions.Children.Add(clear);
        row.Children.Add(box);
        row.Children.Add(actions);
        row.Children.Add(status);
        ShortcutRows.Children.Add(row);
        // Sets the row's initial Copy state and status text.
        Refresh();
    }

    internal void RefreshStatus()
    {
        CaptureStatus.Text = window.IntegrationCaptureStatus;
        DefaultShortcut.Text = window.DefaultClipShortcutActive
            ? "Built-in EvriTor shortcut: Ctrl+Alt+C (registered)."
            : "Built-in EvriTor shortcut: Ctrl+Alt+C (not registered in this session).";
        // Arm and Done are mutually exclusive while testing.
        ArmButton.IsEnabled = !window.IntegrationTesting && window.CanArmIntegrationTest;
        DoneButton.IsEnabled = window.IntegrationTesting;
    }

    private void OnHome(object sender, RoutedEventArgs e) => window.OpenHome();

    private void OnArm(object sender, RoutedEventArgs e)
    {
        // When arming is refused, the counter and test state are left as they were.
        if (!window.ArmIntegrationTest())
        {
            TestStatus.Text = "End capture or finish the current setup before testing.";
            return;
        }
        received = 0;
        TestStatus.Text = "Test mode on. Press a deck button or registered shortcut. Select Done or press Esc to return to normal.";
        RefreshStatus();
        // Focus moves to Done so a keyboard user can end the test directly; FinishTest returns
        // focus to Arm.
        DoneButton.Focus(FocusState.Programmatic);
    }

    private void OnDone(object sender, RoutedEventArgs e) => FinishTest();

    private void FinishTest()
    {
        window.EndIntegrationTest();
        TestStatus.Text = "Test mode off. Buttons work normally again.";
        RefreshStatus();
        ArmButton.Focus(FocusState.Programmatic);
    }

    /// <summary>
    /// A second Start Capture press reads "Received Start Capture (test press 2). No capture action
    /// ran."
    /// </summary>
    internal void ReportTest(string command) => TestStatus.Text = $"Received {Title(command)} (test press {++received}). No capture action ran.";
}
#pragma warning restore IDE0060
#pragma warning restore CA1822
