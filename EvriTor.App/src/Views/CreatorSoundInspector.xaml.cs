/*
 * Edits a sound mix of one master volume plus a volume and mute setting per embedded source track,
 * and raises SoundChanged with the revised SoundEdit. Apply rebuilds one row per track, capped at
 * 64, when the track count or context key changes; otherwise it restores the inputs only if Sound
 * changed. Refresh then sets the status text and enablement and validates through TryRead, which
 * rewrites only the tracks whose inputs differ from the stored values. The updating flag keeps
 * programmatic input changes from re-entering Refresh. Volumes are stored as fractions and shown
 * as percentages from 0 to 200.
 */
using EvriTor.Core.Media;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EvriTor.App.Views;

/// <summary>
/// A null SourceTrackCount means the count is not known yet; Refresh shows a checking message for
/// it.
/// </summary>
public sealed record CreatorSoundInspectorState(
    SoundEdit Sound,
    int? SourceTrackCount = null,
    bool CanEdit = false,
    string? ContextKey = null,
    string? Status = null);

/// <summary>
/// Whole-track Creator audio mix editor.
/// </summary>
public sealed partial class CreatorSoundInspector : UserControl
{
    public event Action<SoundEdit>? SoundChanged;

    private const int MaxTracks = 64;
    private CreatorSoundInspectorState state = new(new(), null, false, null, null);
    private readonly List<Row> rows = [];
    private bool ready, updating;

    public CreatorSoundInspector()
    {
        InitializeComponent();
        ready = true;
        Refresh();
    }

    public void Apply(CreatorSoundInspectorState newState)
    {
        var previous = state;
        state = newState;
        if (previous.SourceTrackCount != state.SourceTrackCount ||
            previous.ContextKey != state.ContextKey)
            RebuildRows();
        else if (previous.Sound != state.Sound)
            RestoreInputs();
        Refresh();
    }

    private void RebuildRows()
    {
        updating = true;
        try
        {
            rows.Clear();
            SourceTrackRows.Children.Clear();
            // A negative or null count builds no rows, and a count above 64 builds only the first
            // 64.
            var count = Math.Clamp(state.SourceTrackCount ?? 0, 0, MaxTracks);
            for (var index = 0; index < count; index++)
            {
                var name = $"Track {index + 1}";
                var title = new TextBlock { Text = name };
                var volume = new NumberBox
                {
                    Header = "Volume (%)", Minimum = 0, Maximum = 200,
                    SmallChange = 1, LargeChange = 10,
                    SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact
                };
                var muted = new CheckBox { Content = "Mute" };
                AutomationProperties.SetName(volume, $"{name} volume (%)");
                AutomationProperties.SetName(muted, $"Mute {name}");
                volume.ValueChanged += OnVolumeChanged;
                muted.Click += OnMuteChanged;
                var controls = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 10
                };
                controls.Children.Add(volume);
                controls.Children.Add(muted);
                var row = new StackPanel { Spacing = 3 };
                row.Children.Add(title);
                row.Children.Add(controls);
                SourceTrackRows.Children.Add(row);
                // Row indexes are zero-based and are used both to read stored tracks and to key
                // edits in TryRead.
                rows.Add(new(index, volume, muted));
            }
        }
        finally { updating = false; }
        // Runs after updating is cleared, because RestoreInputs sets and clears the flag itself.
        RestoreInputs();
    }

    private void RestoreInputs()
    {
        updating = true;
        try
        {
            MasterVolume.Value = 100.0 * state.Sound.Volume;
            foreach (var row in rows)
            {
                var track = state.Sound.Track(row.Index);
                row.Volume.Value = 100.0 * track.Volume;
                row.Muted.IsChecked = track.Muted;
            }
        }
        finally { updating = false; }
    }

    private void Refresh()
    {
        // Fields show for any positive count, including a single track.
        var knownMultiple = state.SourceTrackCount is > 0;
        var editable = knownMultiple && state.CanEdit;
        // A null count reaches the discard arm and yields a blank-count message, which the null
        // check below replaces. Counts above 64 ignore Status.
        var normalStatus = state.SourceTrackCount switch
        {
            <= 0 => state.Status ?? "This source has no embedded audio.",
            > MaxTracks => $"Showing the first {MaxTracks} embedded tracks.",
            1 => state.Status ?? "1 embedded audio track.",
            _ => state.Status ?? $"{state.SourceTrackCount} embedded audio tracks.",
        };
        if (state.SourceTrackCount is null)
            normalStatus = state.Status ?? "Checking for embedded audio tracks…";

        if (SoundStatus.Text != normalStatus) SoundStatus.Text = normalStatus;
        MixFields.Visibility = knownMultiple ? Visibility.Visible : Visibility.Collapsed;
        MasterVolume.IsEnabled = editable;
        foreach (var row in rows)
        {
            row.Volume.IsEnabled = editable;
            row.Muted.IsEnabled = editable;
        }

        // The validation message appears only when editing is allowed, so read-only views never
        // show it.
        var valid = TryRead(out _, out var changed);
        SoundValidation.Visibility = editable && !valid
            ? Visibility.Visible : Visibility.Collapsed;
        ApplySound.IsEnabled = editable && valid && changed;
        ResetSound.IsEnabled = editable && (!valid || changed);
    }

    private bool TryRead(out SoundEdit result, out bool changed)
    {
        result = state.Sound;
        changed = false;
        if (!ValidPercent(MasterVolume.Value)) return false;
        var masterVolume = MasterVolume.Value / 100;

        // Tracks without a row, such as those beyond the first 64, stay in the dictionary
        // unchanged, while edited tracks replace their entry by index.
        var tracks = state.Sound.Tracks.ToDictionary(track => track.Index);
        var tracksChanged = false;
        foreach (var row in rows)
        {
            if (!ValidPercent(row.Volume.Value)) return false;
            var previous = state.Sound.Track(row.Index);
            var volume = row.Volume.Value / 100;
            var muted = row.Muted.IsChecked == true;
            // Skips rows whose displayed percent and mute exactly match the stored track, so they
            // are never rewritten.
            if (row.Volume.Value == 100.0 * previous.Volume && muted == previous.Muted) continue;

            var edited = previous with
            {
                Volume = Near(volume, previous.Volume) ? previous.Volume : volume,
                Muted = muted,
            };
            if (edited == previous) continue;
            tracks[row.Index] = edited;
            tracksChanged = true;
        }
        // Master volume uses the same tolerance, so percent round-trips alone never count as a
        // change.
        var masterChanged = !Near(masterVolume, state.Sound.Volume);
        changed = tracksChanged || masterChanged;
        // Unchanged parts are reused as they are, and rewritten tracks are re-sorted by index.
        if (changed)
            result = state.Sound with
            {
                Volume = masterChanged ? masterVolume : state.Sound.Volume,
                Tracks = tracksChanged
                    ? [.. tracks.Values.OrderBy(track => track.Index)]
                    : state.Sound.Tracks,
            };
        return true;
    }

    private static bool ValidPercent(double value)
        => double.IsFinite(value) && value is >= 0 and <= 200;
    private static bool Near(double first, double second)
        => Math.Abs(first - second) < 0.00000001;

    private void OnVolumeChanged(NumberBox sender, NumberBoxValueChangedEventArgs args)
    { if (ready && !updating) Refresh(); }

    private void OnMuteChanged(object sender, RoutedEventArgs args)
    { if (ready && !updating) Refresh(); }

    private void OnReset(object sender, RoutedEventArgs args)
    { RestoreInputs(); Refresh(); }

    private void OnApply(object sender, RoutedEventArgs args)
    {
        // Also refuses when the track count is unknown or zero, even though Refresh already
        // disables the button then.
        if (!state.CanEdit || state.SourceTrackCount is not > 0 ||
            !TryRead(out var edited, out var changed) || !changed) return;
        SoundChanged?.Invoke(edited);
    }

    /// <summary>
    /// Links a zero-based track index to the controls built for it in RebuildRows.
    /// </summary>
    private record Row(int Index, NumberBox Volume, CheckBox Muted);
}
