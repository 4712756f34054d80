/*
 * Runs the window's one-time startup once it has loaded. It loads settings and applies the theme,
 * signals that settings are ready, and restores a saved sign-in unless this is a smoke test. Then,
 * for admin inbox review or when a smoke directory is set, it runs one integration test. A failed
 * test leaves failure.txt and a screenshot in the smoke directory and sets exit code 1, and the
 * test paths close the window in a finally block.
 */
using EvriTor.App.Views;
using EvriTor.Core.Accounts;
using EvriTor.Core.Telemetry;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using WinRT.Interop;
using Windows.System;
using System.Text.Json;
using System.Runtime.CompilerServices;

namespace EvriTor.App;

public sealed partial class MainWindow : Window
{
	private async void OnLoaded(object sender, RoutedEventArgs e)
	{
		// Loaded can fire more than once, so this flag lets the startup run only on the first
		// call.
		if (loaded)
			return;
		loaded = true;
		try
		{
			await settingsEditor.LoadAsync();
			ApplyTheme();
		}
		catch (Exception exception) when (
			exception is IOException or InvalidDataException
			or UnauthorizedAccessException or System.Text.Json.JsonException)
		{
			// Unreadable settings do not stop startup; the editor's defaults stay in use and the
			// warning bar explains this.
			SettingsWarning.Message = "Your saved settings could not be read. Defaults are in use. "
				+ "Saving in Settings replaces this file.";
			SettingsWarning.IsOpen = true;
		}
		// This is completed even when loading failed, so anything awaiting it carries on with
		// defaults.
		settingsReady.TrySetResult();
		if (!IsSmokeTest)
		{
			string? accountNotice = null;
			try
			{
				await Account.RestoreAsync(voiceLifetime.Token);
			}
			catch (AccountException exception)
			{
				accountNotice = exception.Message;
			}
			catch (OperationCanceledException)
			{
				// Cancelling voiceLifetime leaves OnLoaded at once, which skips every test path
				// below.
				return;
			}
			catch
			{
				// Any other failure gets a generic notice instead of its raw message.
				accountNotice = "Your saved sign-in could not be restored. Please sign in again.";
			}
			if (Account.HasAccess)
				await CompleteSignInAsync(false);
			else if (AccountHost.Content is AccountPage page)
				page.Ready(accountNotice ?? Account.Notice);
		}
		// This yields to the dispatcher once, so pending UI work can run before any test starts.
		await Task.Yield();
		if (IsAdminInboxReview)
		{
			AdminWork.Bind("native-smoke-test");
			await AdminWork.CheckAccessAsync();
			OpenAdmin();
			if (App.InboxReview.RunChecks)
				try
				{
					await AdminInboxIntegrationTest.RunAsync(this, ContentFrame, smokeDirectory!);
				}
				catch (Exception exception)
				{
					var page = ContentFrame.Content as FrameworkElement;
					var details = "";
					// Each missing control leaves its field blank in the details.
					if (page is not null)
					{
						var status = page.FindName("SaveStatus") as TextBlock;
						var notice = page.FindName("Notice") as InfoBar;
						var editState = page.FindName("EditStatus") as ComboBox;
						details = $"\nSave: {status?.Text}\nNotice: {notice?.Message}\nSelection: {editState?.SelectedIndex}";
					}
					await File.WriteAllTextAsync(
						Path.Combine(smokeDirectory!, "failure.txt"),
						exception + details);
					try
					{
						await SmokeTest.SaveScreenshotAsync(Content, Path.Combine(smokeDirectory!, "failure.png"));
					}
					catch
					{
					}
					// An empty catch above means a failed screenshot cannot hide the written
					// failure text or this exit code.
					Environment.ExitCode = 1;
				}
				finally
				{
					Close();
				}
			// The admin inbox review never reaches the smoke-directory tests below.
			return;
		}
		if (smokeDirectory is not null)
			try
			{
				// The first matching case wins. For example, an integrations-test.json file takes
				// precedence over VerifyAccounts, and admin-work-test.json is ignored during live
				// telemetry verification.
				if (File.Exists(Path.Combine(smokeDirectory, "integrations-test.json")))
					await SmokeAsync(smokeDirectory);
				else if (VerifyAccounts)
					await AccountIntegrationTest.RunAsync(this, ContentFrame, smokeDirectory);
				else if (!liveTelemetryVerification && File.Exists(Path.Combine(smokeDirectory, "admin-work-test.json")))
					await AdminWorkIntegrationTest.RunAsync(this, ContentFrame, smokeDirectory);
				else if (File.Exists(Path.Combine(smokeDirectory, "admin-test.json")))
					await AdminIntegrationTest.RunAsync(this, ContentFrame, smokeDirectory);
				else if (File.Exists(Path.Combine(smokeDirectory, "highlight-test.json")))
					await HighlightIntegrationTest.RunAsync(this, ContentFrame, smokeDirectory);
				else if (File.Exists(Path.Combine(smokeDirectory, "speech-test.json")))
					await SpeechIntegrationTest.RunAsync(this, ContentFrame, smokeDirectory);
				else if (File.Exists(Path.Combine(smokeDirectory, "editing-test.json")))
					await EditingIntegrationTest.RunAsync(this, ContentFrame, smokeDirectory);
				else if (StreamlabsTest is not null)
					await StreamlabsIntegrationTest.RunAsync(
						this, ContentFrame, smokeDirectory, StreamlabsTest);
				else if (ObsTest is not null)
					await ObsIntegrationTest.RunAsync(this, ContentFrame, smokeDirectory, ObsTest);
				else
					await SmokeTest.RunAsync(
						this, ContentFrame, smokeDirectory, startup.ElapsedMilliseconds);
				// An empty store or any undelivered event throws IOException here, so the catch
				// below records it as a failure.
				if (liveTelemetryVerification)
				{
					var store = new TelemetryStore(Path.Combine(App.Paths.Root, "telemetry.sqlite"));
					var delivered = store.Events();
					if (delivered.Count == 0)
						throw new IOException("The verification produced no telemetry events.");
					if (store.UndeliveredCount() != 0)
						throw new IOException("PostHog did not accept all verification events. See Logs/telemetry.log.");
					await File.WriteAllTextAsync(
						Path.Combine(smokeDirectory, "telemetry-live.json"),
						JsonSerializer.Serialize(new
						{
							signedIn = true,
							accountId = TelemetryIdentity.Current.AccountId,
							delivered = true,
							ids = delivered.Select(item => item.Id),
							names = delivered.Select(item => item.Name)
						}, new JsonSerializerOptions { WriteIndented = true }));
				}
			}
			catch (Exception exception)
			{
				// The directory is created first so that failure.txt can be written.
				Directory.CreateDirectory(smokeDirectory);
				await File.WriteAllTextAsync(
					Path.Combine(smokeDirectory, "failure.txt"),
					exception + $"\nUI status: {Capture.Status}\nUI error: {SettingsWarning.Message}");
				try
				{
					await SmokeTest.SaveScreenshotAsync(Content, Path.Combine(smokeDirectory, "failure.png"));
				}
				catch
				{
				}
				Environment.ExitCode = 1;
			}
			finally
			{
				Close();
			}
	}
}
