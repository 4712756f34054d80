/*
 * Changes to settings are made through the real SettingsPage, and each is polled until the
 * window's Settings reflect it. The cue sound is first turned on, with its earlier value
 * remembered. A one-second silent WAV is imported and previewed, and CueSoundsPlayed and
 * LastCueSoundKind show which sound played. An eleven-second file must be refused without moving
 * the resolved custom path. Reset then restores the default, deletes the copied file and plays the
 * default. Finally the toggle is put back to its remembered value.
 */
using System.Diagnostics;
using EvriTor.App.Views;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using NAudio.Wave;

namespace EvriTor.App;

/// <summary>
/// Drives the Settings sound controls: imports a custom WAV, previews it, refuses a sound over
/// ten seconds without losing the custom one, and restores the default, which deletes the copy.
/// </summary>
internal static class CustomCueSoundIntegrationTest
{
    public static async Task RunAsync(MainWindow window, Frame frame, string directory)
    {
        window.OpenSettings();
        await Task.Delay(350);
        var page = (SettingsPage)frame.Content;
        // Remembered so the run leaves the user's setting as it found it.
        var enabled = window.Settings.CueSoundEnabled;
        Control<ToggleSwitch>(page, "CueSoundToggle").IsOn = true;
        await UntilAsync(() => window.Settings.CueSoundEnabled && Control<Button>(page, "PreviewSoundButton").IsEnabled, "Turning the cue sound on was not saved.");
        var sound = Path.Combine(directory, "custom-cue.wav");
        WriteSilence(sound, 1);
        await page.ImportSoundAsync(sound);
        // Kept so later checks can confirm the refused import left the same copy in place and that
        // reset removed it.
        var copy = window.CustomCueSounds.ResolvePath();
        Check(copy is not null && window.Settings.CustomCueSound?.DisplayName == "custom-cue.wav" &&
            Control<TextBlock>(page, "CustomSoundName").Text == "custom-cue.wav", "The custom sound was not imported.");
        var played = window.CueSoundsPlayed;
        Invoke(Control<Button>(page, "PreviewSoundButton"));
        // Exactly one more play is expected, so the preview plays synchronously.
        Check(window.CueSoundsPlayed == played + 1 && window.LastCueSoundKind == "custom", "The preview did not play the custom sound.");
        var tooLong = Path.Combine(directory, "long-cue.wav");
        // Eleven seconds is just over the ten-second limit; one second stays well under it.
        WriteSilence(tooLong, 11);
        await page.ImportSoundAsync(tooLong);
        Check(Control<InfoBar>(page, "SoundStatus").Severity == InfoBarSeverity.Error && window.CustomCueSounds.ResolvePath() == copy,
            "A sound over ten seconds replaced the custom sound.");
        await SmokeTest.SaveScreenshotAsync((FrameworkElement)window.Content, Path.Combine(directory, "custom-sound.png"));
        Invoke(Control<Button>(page, "ResetSoundButton"));
        await UntilAsync(() => window.Settings.CustomCueSound is null && Control<Button>(page, "PreviewSoundButton").IsEnabled, "Restoring the default sound did not finish.");
        Invoke(Control<Button>(page, "PreviewSoundButton"));
        Check(!File.Exists(copy) && window.CueSoundsPlayed == played + 2 && window.LastCueSoundKind == "default" && Control<TextBlock>(page, "CustomSoundName").Text == "EvriTor default",
            "Restoring the default left the custom sound in use.");
        Control<ToggleSwitch>(page, "CueSoundToggle").IsOn = enabled;
        await UntilAsync(() => window.Settings.CueSoundEnabled == enabled, "The cue sound setting was not put back.");
    }

    /// <summary>
    /// Writes zero bytes, which decode as silence; the length in seconds holds while
    /// AudioFormat.BytesPerSecond equals this format's 16,000 × 2 = 32,000 bytes per second.
    /// </summary>
    private static void WriteSilence(string path, int seconds)
    {
        using var writer = new WaveFileWriter(path, new WaveFormat(16_000, 16, 1));
        writer.Write(new byte[seconds * Core.Speech.AudioFormat.BytesPerSecond], 0, seconds * Core.Speech.AudioFormat.BytesPerSecond);
    }

    private static T Control<T>(FrameworkElement page, string name) where T : FrameworkElement => (T)page.FindName(name);
    private static void Invoke(Button button) => ((IInvokeProvider)new ButtonAutomationPeer(button).GetPattern(PatternInterface.Invoke)).Invoke();
    private static void Check(bool value, string message) { if (!value) throw new IOException(message); }

    /// <summary>
    /// Polls every 100 ms for up to ten seconds, then throws the given message.
    /// </summary>
    private static async Task UntilAsync(Func<bool> condition, string message)
    {
        var elapsed = Stopwatch.StartNew();
        while (!condition())
        {
            if (elapsed.Elapsed.TotalSeconds > 10) throw new IOException(message);
            await Task.Delay(100);
        }
    }
}
