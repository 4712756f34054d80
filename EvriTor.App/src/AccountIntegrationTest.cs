/*
 * Drives a live MainWindow through the account gate from start to finish: a rejected sign-in,
 * registration, verification, password reset, email sign-in, telemetry binding, protected session
 * storage, the settings view and sign-out. Each step fills controls that it finds by name, calls
 * the page's SubmitAsync and then asserts the result through Check. The first failed assertion
 * throws and ends the run. Screenshots go into the given directory, and result.json is written
 * only after every check has passed.
 */
using System.Text.Json;
using EvriTor.Core.Telemetry;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace EvriTor.App;

internal static class AccountIntegrationTest
{
    public static async Task RunAsync(MainWindow window, Frame frame, string directory)
    {
        // The gate page is reached through the "AccountHost" control on the window's root content;
        // if that layout differs, the casts throw before any check runs.
        var host = (ContentControl)((FrameworkElement)window.Content).FindName("AccountHost");
        var gate = (Views.AccountPage)host.Content;
        gate.Ready(null);
        // The fixed delays here and below let the UI update before its state is read, so the
        // checks depend on this timing.
        await Task.Delay(250);
        Check(!window.CanUseApp && frame.Content == null, "Fresh install bypassed sign-in.");
        await SmokeTest.SaveScreenshotAsync((FrameworkElement)window.Content, Path.Combine(directory, "sign-in.png"));
        window.OpenLibrary();
        // Before sign-in, asking for the library must leave the frame empty.
        Check(frame.Content == null, "Navigation bypassed the gate.");
        var email = (TextBox)gate.FindName("Email");
        var password = (PasswordBox)gate.FindName("Password");

        email.Text = "native@example.com";
        password.Password = "incorrect";
        await gate.SubmitAsync();
        // A wrong password must keep access closed and also clear the PasswordBox, which is why
        // the password is typed again later.
        Check(!window.CanUseApp && password.Password.Length == 0, "Failed credentials granted access or retained a password.");

        gate.SetMode("register");
        password.Password = "fixture-password";
        ((TextBox)gate.FindName("DisplayName")).Text = "Native tester";
        ((PasswordBox)gate.FindName("ConfirmPassword")).Password = "fixture-password";
        await Task.Delay(150);
        await SmokeTest.SaveScreenshotAsync((FrameworkElement)window.Content, Path.Combine(directory, "sign-up.png"));
        await gate.SubmitAsync();
        // Registering is expected to leave the account unverified, so access stays closed and the
        // Resend button must be visible.
        Check(!window.CanUseApp && ((Button)gate.FindName("Resend")).Visibility == Visibility.Visible,
            "Unverified registration granted access or lost verification guidance.");
        await window.Account.SendVerificationAsync("native@example.com", "fixture-password");
        gate.SetMode("reset");
        await gate.SubmitAsync();
        // Success of the reset is read only from the Status InfoBar's severity.
        Check(((InfoBar)gate.FindName("Status")).Severity == InfoBarSeverity.Success, "Password reset failed.");
        await SmokeTest.SaveScreenshotAsync((FrameworkElement)window.Content, Path.Combine(directory, "password-reset.png"));

        gate.SetMode("login");
        password.Password = "fixture-password";
        await gate.SubmitAsync();
        await Task.Delay(250);
        Check(window.CanUseApp && frame.Content is Views.HomePage, "Email sign-in did not open Home.");
        // The account's UsageScope and the telemetry identity's AccountId must both equal the same
        // "firebase-native" value.
        Check(window.Account.User.UsageScope == "firebase-native"
            && window.TelemetryIdentity.Current?.AccountId == "firebase-native", "Account binding did not use Firebase UID.");

        await window.Telemetry.RecordingHighlightsStartedAsync("auth-binding-fixture");
        // A separate TelemetryStore opens the SQLite file under App.Paths.Root, and the event list
        // is captured once here as a snapshot.
        var telemetryStore = new TelemetryStore(Path.Combine(App.Paths.Root, "telemetry.sqlite"));
        var events = telemetryStore.Events();
        // Requiring exactly one of each event also proves that the earlier failed and unverified
        // attempts recorded neither event.
        Check(events.Count(item => item.Name == "sign_in_completed") == 1
            && events.Count(item => item.Name == "app_opened") == 1,
            "Successful sign-in did not emit exactly one sign-in and opening, or failed/unverified sign-in emitted events.");
        await window.Account.RestoreAsync();
        await window.CompleteSignInAsync(false);
        // Restoring the session and completing sign-in again must add no events at all, so the
        // total is compared with the snapshot.
        Check(telemetryStore.Events().Count == events.Count, "Session restoration duplicated opening/sign-in within one launch.");
        // Single throws unless exactly one feature_used event exists. The is_test value is
        // compared as text without regard to case, so a boolean rendered as "True" still passes.
        var usage = events.Single(item => item.Name == "feature_used");
        Check(usage.AccountId == "firebase-native"
            && string.Equals(usage.Properties["is_test"].ToString(), "true", StringComparison.OrdinalIgnoreCase),
            "Generated telemetry did not retain the Firebase UID and test distinction.");
        var sessionFile = await File.ReadAllBytesAsync(Path.Combine(App.Paths.Root, "account.session"));
        // The raw session file is decoded as UTF-8 and searched for the token text, while the next
        // check confirms that the protected store can still decrypt the same token.
        Check(!System.Text.Encoding.UTF8.GetString(sessionFile).Contains("native-refresh-token", StringComparison.Ordinal),
            "Session was stored in plaintext.");
        Check((await new ProtectedAccountSessionStore(App.Paths.Root).ReadAsync())?.Credential.RefreshToken
            == "native-refresh-token", "Windows-protected session could not be reopened.");

        // A file and a clip are created before sign-out so that the library count and the file
        // content can be compared afterwards.
        var ownedFile = Path.Combine(App.Paths.Root, "auth-library-fixture.txt");
        await File.WriteAllTextAsync(ownedFile, "Preserve local library on sign-out.");
        window.Clips.Begin("auth-preserved-clip", "button");
        await window.Clips.CompleteAsync("auth-preserved-clip", "original-source", ownedFile, 1);
        var clipCount = window.Clips.List().Count;
        window.OpenSettings();
        await Task.Delay(250);
        if (frame.Content is not Views.SettingsPage settings)
        {
            throw new InvalidOperationException("Settings did not open.");
        }
        Check(((TextBlock)settings.FindName("AccountName")).Text.Contains("native@example.com", StringComparison.Ordinal),
            "Settings did not show the signed-in account.");
        var scroller = (ScrollViewer)settings.Content;
        // Scrolls to the bottom without animation so the screenshot shows the lower part of the
        // settings page.
        scroller.ChangeView(null, scroller.ScrollableHeight, null, true);
        await Task.Delay(250);
        await SmokeTest.SaveScreenshotAsync((FrameworkElement)window.Content, Path.Combine(directory, "account-settings.png"));

        await window.SignOutAccountAsync();
        await Task.Delay(150);
        Check(!window.CanUseApp && frame.Content == null && window.TelemetryIdentity.Current == null,
            "Sign-out retained app access or telemetry identity.");
        // After sign-out, a fresh store must read back null, meaning no credentials remain.
        Check(await new ProtectedAccountSessionStore(App.Paths.Root).ReadAsync() == null, "Sign-out retained protected credentials.");
        Check(window.Clips.List().Count == clipCount, "Sign-out changed the library.");
        Check(await File.ReadAllTextAsync(ownedFile) == "Preserve local library on sign-out.", "Sign-out changed saved media.");
        await SmokeTest.SaveScreenshotAsync((FrameworkElement)window.Content, Path.Combine(directory, "signed-out.png"));
        // The flags are constants and are reached only when every check above has passed. The
        // Google browser flow is reported as false because it is not exercised here.
        await File.WriteAllTextAsync(Path.Combine(directory, "result.json"),
            JsonSerializer.Serialize(new
            {
                sign_in = true,
                sign_in_email = true,
                sign_up = true,
                reset_password = true,
                continue_verification = true,
                settings_account = true,
                no_plaintext_session = true,
                protected_session = true,
                telemetry_binding = true,
                library_preserved = true,
                google_browser_authorization = false
            }));
    }

    /// <summary>
    /// Turns a false condition into an InvalidOperationException that carries the message, and this
    /// stops RunAsync at the first failure.
    /// </summary>
    private static void Check(bool condition, string message)
    {
        if (!condition)
        {
            throw new InvalidOperationException(message);
        }
    }
}
