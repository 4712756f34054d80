/*
 * Runs account sign-in, registration, password reset and verification resend from one form whose
 * fields and labels follow a string mode. SetMode reshapes the form, and SubmitAsync copies the
 * field values and hands a delegate to RunAsync. RunAsync allows one request at a time, owns its
 * cancellation source, shows progress, turns exceptions into InfoBar messages and always clears
 * both password boxes. The host window supplies the account calls, finishes sign-in and exposes a
 * pending sign-out that blocks submitting.
 */
using EvriTor.Core.Accounts;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

namespace EvriTor.App.Views;
public sealed partial class AccountPage : Page
{
    private readonly MainWindow window;
    /// <summary>
    /// Source of the request in flight, used by OnCancel and Unloaded; null when idle.
    /// </summary>
    private CancellationTokenSource? request;
    /// <summary>
    /// Compared as "login", "register" or "reset" throughout the page.
    /// </summary>
    private string mode = "login";
    /// <summary>
    /// Set only inside RunAsync, so a second submit or resend during a request is ignored.
    /// </summary>
    private bool busy;

    internal AccountPage(MainWindow window)
    {
        this.window = window;
        InitializeComponent();
        Unloaded += (_, _) =>
        {
            request?.Cancel();
            Password.Password = "";
            ConfirmPassword.Password = "";
        };
    }

    internal void Ready(string? message = null)
    {
        Progress.IsActive = false;
        Progress.Visibility = Visibility.Collapsed;
        Form.Visibility = Visibility.Visible;
        // While sign-out is pending, the retry button shows and Submit stays off, matching
        // RunAsync's refusal to start.
        RetrySignOut.Visibility = window.SignOutPending ? Visibility.Visible : Visibility.Collapsed;
        Submit.IsEnabled = !window.SignOutPending;
        if (message is not null) Message(message, InfoBarSeverity.Warning);
    }

    private void Message(string message, InfoBarSeverity severity)
    {
        Status.Message = message;
        Status.Severity = severity;
        Status.IsOpen = true;
    }

    /// <summary>
    /// Any value other than "register" or "reset" gets the sign-in texts, but SwitchMode and Forgot
    /// test for "login" exactly.
    /// </summary>
    internal void SetMode(string next)
    {
        mode = next;
        Status.IsOpen = false;
        Resend.Visibility = Visibility.Collapsed;
        Password.Password = "";
        ConfirmPassword.Password = "";
        var register = mode == "register";
        var reset = mode == "reset";
        Heading.Text = register ? "Create your account" : reset ? "Reset your password" : "Welcome to EvriTor";
        Description.Text = register
            ? "Create a EvriTor account, then verify your email to get started."
            : reset ? "We'll send a reset link if this email has an account."
            : "Sign in to save live moments and find highlights.";
        // One chained assignment applies the same visibility to all three register-only controls.
        DisplayName.Visibility = ConfirmPassword.Visibility = PasswordHelp.Visibility = register ? Visibility.Visible : Visibility.Collapsed;
        Password.Visibility = reset ? Visibility.Collapsed : Visibility.Visible;
        Submit.Content = register ? "Create account" : reset ? "Send reset link" : "Sign in";
        SwitchMode.Content = mode == "login" ? "Create an account" : "Back to sign in";
        Forgot.Visibility = mode == "login" ? Visibility.Visible : Visibility.Collapsed;
    }

    private async Task RunAsync(Func<CancellationToken, Task> action)
    {
        // Returns without any message, so a blocked click shows nothing.
        if (busy || window.SignOutPending) return;
        busy = true;
        // The using disposes the source when the method ends, after finally has already cleared
        // request, so OnCancel never reaches a disposed source.
        using var cancellation = new CancellationTokenSource();
        request = cancellation;
        SetFormEnabled(false);
        CancelRequest.Visibility = Visibility.Visible;
        Progress.Visibility = Visibility.Visible;
        Progress.IsActive = true;
        Status.IsOpen = false;
        try
        {
            await action(cancellation.Token);
        }
        catch (OperationCanceledException)
        {
            Message("Account request cancelled. You can try again.", InfoBarSeverity.Informational);
        }
        catch (AccountException error)
        {
            Message(error.Message, InfoBarSeverity.Error);
        }
        catch
        {
            Message("Couldn't complete the account request. Please try again.", InfoBarSeverity.Error);
        }
        finally
        {
            // Runs on success too, which is why the verification messages ask the user to enter
            // the password again.
            Password.Password = "";
            ConfirmPassword.Password = "";
            busy = false;
            request = null;
            SetFormEnabled(true);
            CancelRequest.Visibility = Visibility.Collapsed;
            Progress.IsActive = false;
            Progress.Visibility = Visibility.Collapsed;
        }
    }

    private void SetFormEnabled(bool enabled)
    {
        // Toggles only direct children of Form that are Controls.
        foreach (var control in Form.Children.OfType<Control>()) control.IsEnabled = enabled;
        // Applied after the loop so re-enabling the form never turns Submit back on during a
        // pending sign-out.
        if (window.SignOutPending) Submit.IsEnabled = false;
    }

    private async void OnSubmit(object sender, RoutedEventArgs args) => await SubmitAsync();

    internal async Task SubmitAsync()
    {
        // The values are copied before any await because RunAsync's finally clears the password
        // boxes and SetMode can change mode.
        var email = Email.Text; var password = Password.Password; var name = DisplayName.Text; var selected = mode;
        // This check runs before RunAsync, so a mismatch shows no progress and leaves busy unset.
        if (selected == "register" && password != ConfirmPassword.Password)
        {
            Message("The passwords don't match.", InfoBarSeverity.Error);
            return;
        }
        await RunAsync(async cancellationToken =>
        {
            if (selected == "reset")
            {
                await window.Account.ResetPasswordAsync(email, cancellationToken);
                Message("If an account exists for this email, a reset link has been sent. Check your inbox and spam folder.", InfoBarSeverity.Success);
                return;
            }
            var result = await window.Account.SignInAsync(email, password, selected == "register", name, cancellationToken);
            if (result.VerificationRequired)
            {
                // SetMode hides Resend and keeps the email text, so Resend is shown again after
                // the call.
                SetMode("login");
                Resend.Visibility = Visibility.Visible;
                Message(result.VerificationSent
                    ? "Check your inbox and spam folder for the verification link. After verifying, enter your password and sign in."
                    : "Verify your email before signing in. To request another verification email, enter your password and choose Resend verification email.", InfoBarSeverity.Informational);
            }
            else await window.CompleteSignInAsync(explicitSignIn: true);
        });
    }

    private async void OnResend(object sender, RoutedEventArgs args)
    {
        var email = Email.Text; var password = Password.Password;
        await RunAsync(async cancellationToken =>
        {
            await window.Account.SendVerificationAsync(email, password, cancellationToken);
            Message("Verification email requested. Check your inbox and spam folder, then sign in after verifying.", InfoBarSeverity.Success);
        });
    }

    private void OnSwitchMode(object sender, RoutedEventArgs args) => SetMode(mode == "login" ? "register" : "login");
    private void OnForgot(object sender, RoutedEventArgs args) => SetMode("reset");
    private void OnCancel(object sender, RoutedEventArgs args) => request?.Cancel();

    /// <summary>
    /// Bypasses RunAsync and the busy flag; disabling the button is the only guard against repeat
    /// clicks.
    /// </summary>
    private async void OnRetrySignOut(object sender, RoutedEventArgs args)
    {
        RetrySignOut.IsEnabled = false;
        try { await window.SignOutAccountAsync(); }
        catch (AccountException error) { Message(error.Message, InfoBarSeverity.Error); }
        catch { Message("Couldn't finish stopping local work. Retry sign-out.", InfoBarSeverity.Error); }
        finally { RetrySignOut.IsEnabled = true; }
    }

    private async void OnPasswordKeyDown(object sender, KeyRoutedEventArgs args)
    {
        // Enter submits only in sign-in mode; other modes need the button.
        if (args.Key == Windows.System.VirtualKey.Enter && mode == "login")
        {
            args.Handled = true;
            await SubmitAsync();
        }
    }
}
