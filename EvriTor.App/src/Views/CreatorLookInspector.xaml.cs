/*
 * Edits a color look through five number boxes and a preset list, showing each stored fraction as
 * a percentage. Apply swaps in a new state and rewrites the inputs only when the context key or
 * look changes; otherwise it rebuilds the preset list if the filters differ. Refresh then
 * recomputes visibility, enablement and validation from the state and the current inputs. The
 * updating flag silences change handlers while code writes the inputs. TryRead converts the inputs
 * back into a look, and OnApply raises LookChanged only for a valid look that differs from the
 * stored one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EvriTor.Core.Media;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace EvriTor.App.Views;

/// <summary>
/// Filters, ContextKey and Status may be null; the code substitutes empty values where it reads
/// Filters and Status.
/// </summary>
public sealed record CreatorLookInspectorState(
    ColorLook Color, bool CanEdit = false,
    IReadOnlyList<LookFilter> Filters = null!,
    bool IsSourcePreview = false, string ContextKey = null!,
    string Status = null!,
    CreatorLookControls Controls = CreatorLookControls.All);

public sealed partial class CreatorLookInspector : UserControl
{
    /// <summary>
    /// ready stays false until InitializeComponent returns, so change events raised during
    /// initialization skip Refresh.
    /// </summary>
    private bool ready, updating;
    /// <summary>
    /// Until Apply is called, editing is off and all controls are flagged as shown.
    /// </summary>
    private CreatorLookInspectorState state = new(new ColorLook(default, 0, 1, 1, 0, 0));
    private LookFilter[] presets = [];
    public event Action<ColorLook>? LookChanged;

    public CreatorLookInspector()
    {
        InitializeComponent();
        ready = true;
        SetInputs();
        Refresh();
    }

    public void Apply(CreatorLookInspectorState newState)
    {
        var previous = state;
        state = newState;
        // A new context or color replaces every input and discards unapplied edits, while a
        // filter-only change rebuilds the presets and keeps typed values.
        if (previous.ContextKey != state.ContextKey || previous.Color != state.Color)
            SetInputs();
        else if (!(previous.Filters ?? Array.Empty<LookFilter>())
            .SequenceEqual(state.Filters ?? Array.Empty<LookFilter>()))
        {
            updating = true;
            try
            {
                SetPresets();
            }
            finally { updating = false; }
        }
        Refresh();
    }

    private void SetInputs()
    {
        updating = true;
        try
        {
            LookBrightness.Value = state.Color.Brightness * 100;
            LookContrast.Value = state.Color.Contrast * 100;
            LookSaturation.Value = state.Color.Saturation * 100;
            LookWarmth.Value = state.Color.Warmth * 100;
            LookVignette.Value = state.Color.Vignette * 100;
            SetPresets();
        }
        finally { updating = false; }
    }

    private void SetPresets()
    {
        // Undefined enum values and duplicates are dropped, so an index into presets matches the
        // same entry in ItemsSource.
        presets = (state.Filters ?? Array.Empty<LookFilter>())
            .Where(item => Enum.IsDefined(item)).Distinct().ToArray();
        LookPreset.ItemsSource = presets.Select(value =>
            value == LookFilter.Mono ? "Black and white" : value.ToString()).ToArray();
        // IndexOf returns -1 when the current filter is not offered, which leaves nothing
        // selected.
        LookPreset.SelectedIndex = Array.IndexOf(presets, state.Color.Filter);
        // A single preset that already equals the current filter offers no choice, so the list is
        // hidden in that case.
        LookPreset.Visibility = Visible(presets.Length > 1 ||
            presets.Length == 1 && LookPreset.SelectedIndex < 0);
    }

    private void Refresh()
    {
        Configure(LookBrightness, CreatorLookControls.Brightness);
        Configure(LookContrast, CreatorLookControls.Contrast);
        Configure(LookSaturation, CreatorLookControls.Saturation);
        Configure(LookWarmth, CreatorLookControls.Warmth);
        Configure(LookVignette, CreatorLookControls.Vignette);
        LookPreset.IsEnabled = state.CanEdit;
        SourcePreviewWarning.Visibility = Visible(state.IsSourcePreview);
        LookStatus.Text = state.Status ?? string.Empty;
        LookStatus.Visibility = Visible(LookStatus.Text.Length > 0);
        // Reset stays enabled on invalid input so the user can restore the stored values, while
        // Apply needs a valid look that differs from the stored one.
        var valid = TryRead(out var look);
        var changed = valid && look != state.Color;
        ApplyLook.IsEnabled = state.CanEdit && changed;
        ResetLook.IsEnabled = state.CanEdit && (changed || !valid);
        LookValidation.Visibility = Visible(state.CanEdit && !valid);
    }

    private void Configure(Control field, CreatorLookControls option)
    {
        var enabled = state.Controls.HasFlag(option);
        field.Visibility = Visible(enabled);
        field.IsEnabled = state.CanEdit && enabled;
    }

    private bool TryRead(out ColorLook look)
    {
        look = state.Color;
        // Ranges are in displayed percent, so brightness from -50 to 50 becomes -0.5 to 0.5 once
        // stored; the first invalid field stops the check.
        if (!Read(LookBrightness, CreatorLookControls.Brightness, -50, 50, look.Brightness,
                out var brightness) ||
            !Read(LookContrast, CreatorLookControls.Contrast, 40, 180, look.Contrast,
                out var contrast) ||
            !Read(LookSaturation, CreatorLookControls.Saturation, 0, 250, look.Saturation,
                out var saturation) ||
            !Read(LookWarmth, CreatorLookControls.Warmth, -100, 100, look.Warmth,
                out var warmth) ||
            !Read(LookVignette, CreatorLookControls.Vignette, 0, 100, look.Vignette,
                out var vignette))
            return false;
        // With no selection, or an index outside the presets, the current filter is kept.
        var filter = LookPreset.SelectedIndex >= 0 &&
                LookPreset.SelectedIndex < presets.Length
            ? presets[LookPreset.SelectedIndex]
            : state.Color.Filter;
        look = state.Color with
        {
            Filter = filter,
            Brightness = brightness,
            Contrast = contrast,
            Saturation = saturation,
            Warmth = warmth,
            Vignette = vignette
        };
        return true;
    }

    private bool Read(NumberBox field, CreatorLookControls option, double min, double max,
        double original, out double value)
    {
        value = original;
        // A hidden control keeps its original value and never makes the look invalid.
        if (!state.Controls.HasFlag(option)) return true;
        if (!double.IsFinite(field.Value) || field.Value < min || field.Value > max)
            return false;
        var converted = field.Value / 100;
        // Values within 1e-8 of the original are discarded, so rounding in the multiply-by-100 and
        // divide-by-100 round trip does not count as a change.
        if (Math.Abs(converted - original) > 0.00000001) value = converted;
        return true;
    }

    private static Visibility Visible(bool value) =>
        value ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Ignores events raised during construction or while SetInputs or SetPresets write the
    /// controls.
    /// </summary>
    private void OnNumberChanged(NumberBox sender, NumberBoxValueChangedEventArgs args)
    {
        if (ready && !updating) Refresh();
    }

    private void OnPresetChanged(object sender, SelectionChangedEventArgs args)
    {
        if (ready && !updating) Refresh();
    }

    private void OnReset(object sender, RoutedEventArgs args)
    {
        SetInputs();
        Refresh();
    }

    private void OnApply(object sender, RoutedEventArgs args)
    {
        // CanEdit and validity are checked again here rather than relying on the button state from
        // the last Refresh.
        if (state.CanEdit && TryRead(out var look) && look != state.Color)
            LookChanged?.Invoke(look);
    }
}
