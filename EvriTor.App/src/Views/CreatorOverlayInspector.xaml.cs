/*
 * Edits either a text overlay or a zoom punch taken from the state passed to Apply, and raises
 * TextChanged or ZoomChanged with a revised record when Apply is clicked. Apply reloads every
 * input only when the context key or the selected overlay changes; otherwise it reloads just the
 * choice lists, and it always re-validates. SetInputs and RefreshOptions raise the updating flag
 * so the change handlers ignore programmatic edits. Every user edit goes through Refresh, which
 * calls TryRead to build the revised record and decide whether Apply, Reset and the validation
 * message are enabled. Positions and text size are stored as 0–1 fractions and shown as
 * percentages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EvriTor.Core.Media;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace EvriTor.App.Views;

public sealed partial class CreatorOverlayInspector : UserControl
{
    /// <summary>
    /// Stays false while InitializeComponent runs, so change events raised as the XAML loads do not
    /// reach Refresh.
    /// </summary>
    private bool ready;
    private bool updating;
    /// <summary>
    /// A non-finite output duration counts as 0. TryRead then rejects every range, because end must
    /// be above start, start is at least 0, and end cannot exceed 0.
    /// </summary>
    private double Duration => double.IsFinite(state.OutputDuration) ? Math.Max(0, state.OutputDuration) : 0;
    private bool HasSelection => state.Text is not null || state.Zoom is not null;
    public event Action<TextOverlay>? TextChanged;
    public event Action<ZoomPunch>? ZoomChanged;
    private CreatorOverlayInspectorState state = new(0, null, null);
    private TextStyle[] styles = [];
    private TextMotion[] motions = [];
    private TextColor[] colors = [];

    public CreatorOverlayInspector()
    {
        InitializeComponent();
        ready = true;
        SetInputs();
        Refresh();
    }

    public void Apply(CreatorOverlayInspectorState newState)
    {
        CreatorOverlayInspectorState old = state;
        state = newState;
        // SetInputs also rebuilds the choice lists, so the else branch only covers option changes
        // for the same selection.
        if (old.ContextKey != state.ContextKey || old.Text != state.Text || old.Zoom != state.Zoom) SetInputs();
        else if (!SameOptions(old.Styles, state.Styles) || !SameOptions(old.Motions, state.Motions) ||
                 !SameOptions(old.Colors, state.Colors)) RefreshOptions();
        Refresh();
    }

    /// <summary>
    /// Null and empty lists compare equal. Order matters, so reordered options rebuild the combo
    /// boxes.
    /// </summary>
    private static bool SameOptions<T>(IReadOnlyList<T>? a, IReadOnlyList<T>? b) =>
        (a ?? Array.Empty<T>()).SequenceEqual(b ?? Array.Empty<T>());

    private void SetInputs()
    {
        updating = true;
        try
        {
            if (state.Text is { } text)
            {
                OverlayStart.Value = text.Start;
                OverlayEnd.Value = text.End;
                PlacementX.Value = 100 * text.X;
                PlacementY.Value = 100 * text.Y;
                TextSize.Value = 100 * text.Size;
                InputText.Text = text.Text;
            }
            else if (state.Zoom is { } zoom)
            {
                OverlayStart.Value = zoom.Start;
                OverlayEnd.Value = zoom.End;
                PlacementX.Value = 100 * zoom.FocusX;
                PlacementY.Value = 100 * zoom.FocusY;
                ZoomScale.Value = zoom.Scale;
            }
            SetOptionsCore();
        }
        finally { updating = false; }
    }

    private void RefreshOptions()
    {
        updating = true;
        try { SetOptionsCore(); }
        finally { updating = false; }
    }

    private void SetOptionsCore()
    {
        // Undefined and duplicate enum values are dropped, so each combo index maps to exactly one
        // array entry, which Choice relies on.
        styles = (state.Styles ?? Array.Empty<TextStyle>()).Where(item => Enum.IsDefined(item)).Distinct().ToArray();
        motions = (state.Motions ?? Array.Empty<TextMotion>()).Where(item => Enum.IsDefined(item)).Distinct().ToArray();
        colors = (state.Colors ?? Array.Empty<TextColor>()).Where(item => Enum.IsDefined(item)).Distinct().ToArray();
        SetOptions(TextStyleChoice, styles, state.Text?.Style);
        SetOptions(TextMotionChoice, motions, state.Text?.Motion);
        SetOptions(TextColorChoice, colors, state.Text?.Color);
    }

    private static void SetOptions<T>(ComboBox box, T[] choices, T? selected) where T : struct, Enum
    {
        box.ItemsSource = choices.Select(value => value.ToString()).ToArray();
        // A current value missing from the choices gives IndexOf −1, which leaves the box with no
        // selection.
        box.SelectedIndex = selected is { } value ? Array.IndexOf(choices, value) : -1;
        // Hidden when there is nothing to pick. For example, choices [A] with A selected gives
        // index 0 and hides the box, while choices [A] with another value selected stays visible
        // so the user can switch.
        box.Visibility = Visible(choices.Length > 1 || (choices.Length == 1 && box.SelectedIndex < 0));
    }

    private void Refresh()
    {
        // Text wins when both Text and Zoom are set, matching TryRead and OnApply.
        bool text = state.Text is not null, zoom = !text && state.Zoom is not null;
        InspectorTitle.Text = text ? "Text overlay" : zoom ? "Zoom" : "Text and zoom";
        SelectionHint.Visibility = Visible(!HasSelection);
        EditorFields.Visibility = Visible(HasSelection);
        TextFields.Visibility = Visible(text);
        ZoomScale.Visibility = Visible(zoom);
        bool editable = HasSelection && state.CanEdit;
        foreach (Control control in new Control[] { OverlayStart, OverlayEnd, PlacementX, PlacementY, InputText,
                     TextSize, TextStyleChoice, TextMotionChoice, TextColorChoice, ZoomScale }) control.IsEnabled = editable;
        bool valid = TryRead(out TextOverlay? revisedText, out ZoomPunch? revisedZoom, out string error);
        bool changed = valid && (text ? revisedText != state.Text : revisedZoom != state.Zoom);
        ApplyOverlay.IsEnabled = editable && changed;
        // Reset stays enabled for invalid input, so the user can always return to the stored
        // values.
        ResetOverlay.IsEnabled = editable && (changed || !valid);
        string message = HasSelection ? error : "";
        if (OverlayValidation.Text != message) OverlayValidation.Text = message;
        OverlayValidation.Visibility = Visible(message.Length > 0);
    }

    private bool TryRead(out TextOverlay? revisedText, out ZoomPunch? revisedZoom, out string error)
    {
        revisedText = null;
        revisedZoom = null;
        error = "";
        if (!HasSelection) return false;
        double start = OverlayStart.Value, end = OverlayEnd.Value;
        // With Duration 10, start 2 and end 10 pass, but end 10.5 or start 10 with end 10 fail.
        if (!double.IsFinite(start) || !double.IsFinite(end) || start < 0 || start >= end || end > Duration)
        {
            error = "Enter a start before the end, both within the finished video.";
            return false;
        }
        if (!Bound(PlacementX.Value, 0, 100) || !Bound(PlacementY.Value, 0, 100))
        {
            error = "Enter positions from 0% to 100%.";
            return false;
        }
        double x = PlacementX.Value / 100, y = PlacementY.Value / 100;
        if (state.Text is { } text)
        {
            // The 4,096 limit counts string Length, that is UTF-16 code units.
            if (string.IsNullOrWhiteSpace(InputText.Text) || InputText.Text.Length > 4096)
            {
                error = "Enter text up to 4,096 characters.";
                return false;
            }
            if (!Bound(TextSize.Value, 2, 25))
            {
                error = "Enter a text size from 2% to 25%.";
                return false;
            }
            // Near keeps untouched values identical to the originals, so the record comparison in
            // Refresh does not report a change caused by percent rounding. Choice keeps the
            // current option when its box has no selection.
            revisedText = text with
            {
                Text = InputText.Text, Start = start, End = end, X = Near(x, text.X), Y = Near(y, text.Y),
                Size = Near(TextSize.Value / 100, text.Size), Style = Choice(TextStyleChoice, styles, text.Style),
                Motion = Choice(TextMotionChoice, motions, text.Motion), Color = Choice(TextColorChoice, colors, text.Color)
            };
            return true;
        }
        if (state.Zoom is { } zoom)
        {
            if (!Bound(ZoomScale.Value, 1.05, 3))
            {
                error = "Enter a zoom amount from 1.05× to 3×.";
                return false;
            }
            // Scale is taken as entered without Near, since it is shown unscaled.
            revisedZoom = zoom with { Start = start, End = end, FocusX = Near(x, zoom.FocusX), FocusY = Near(y, zoom.FocusY), Scale = ZoomScale.Value };
            return true;
        }
        return false;
    }

    private static T Choice<T>(ComboBox combo, T[] allowed, T fallback) =>
        combo.SelectedIndex >= 0 && combo.SelectedIndex < allowed.Length ? allowed[combo.SelectedIndex] : fallback;

    /// <summary>
    /// For example, X = 1/3 shown as 33.333… and divided by 100 may differ by float noise. Any gap
    /// under 1e-8 returns the original exactly.
    /// </summary>
    private static double Near(double value, double original) => Math.Abs(value - original) < .00000001 ? original : value;
    private static bool Bound(double value, double min, double max) => double.IsFinite(value) && value >= min && value <= max;
    private static Visibility Visible(bool value) => value ? Visibility.Visible : Visibility.Collapsed;

    private void OnNumberChanged(NumberBox sender, NumberBoxValueChangedEventArgs args)
    {
        if (ready && !updating) Refresh();
    }

    private void OnTextChanged(object sender, TextChangedEventArgs args)
    {
        if (ready && !updating) Refresh();
    }

    private void OnOptionChanged(object sender, SelectionChangedEventArgs args)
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
        // The error text is discarded here, because Refresh already shows it. Only the kind that
        // differs from the state is raised.
        if (!state.CanEdit || !TryRead(out TextOverlay? text, out ZoomPunch? zoom, out _)) return;
        if (text is not null && text != state.Text) TextChanged?.Invoke(text);
        else if (zoom is not null && zoom != state.Zoom) ZoomChanged?.Invoke(zoom);
    }
}
