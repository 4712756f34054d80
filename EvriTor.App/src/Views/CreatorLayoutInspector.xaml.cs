/*
 * Shows a saved facecam crop as percentage number boxes, lets the user edit a draft of it, and
 * raises events so the host can save the crop or start, cancel or clear motion following. The host
 * pushes immutable snapshots through Apply, and the draft fields are rewritten from saved state
 * only when the context key or saved layout changes, or on Reset. Refresh works out every enabled
 * and visibility flag from the snapshot plus the current draft, and it runs after each state push
 * and each user edit. The control never changes its own state after raising an event; the host
 * must call Apply again.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using EvriTor.Core.Media;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace EvriTor.App.Views;

/// <summary>
/// Immutable facecam, reframe and follow state for one editor inspector
/// presentation.
/// </summary>
public sealed record CreatorLayoutInspectorState(
    FacecamLayout Facecam,
    bool IsPortrait = false,
    bool CanEdit = false,
    bool CanFollow = false,
    bool Following = false,
    bool HasFollowKeys = false,
    bool IsSourcePreview = false,
    string? Status = null,
    string? ContextKey = null);

/// <summary>
/// Inspector card for custom facecam crop values and the motion-following
/// path.
/// </summary>
public sealed partial class CreatorLayoutInspector : UserControl
{
    /// <summary>
    /// Stays false while InitializeComponent runs, so value-change handlers raised during XAML
    /// loading skip Refresh.
    /// </summary>
    private bool ready;
    /// <summary>
    /// True only while ShowSavedFacecam writes the controls, so the handlers skip Refresh for each
    /// field and a single Refresh runs afterwards.
    /// </summary>
    private bool updating;
    /// <summary>
    /// Starting snapshot: the custom crop is disabled, with region 0.72, 0.04, 0.26, 0.3, share
    /// 0.36 and on-top set, and the view is not portrait or editable.
    /// </summary>
    private CreatorLayoutInspectorState state = new(
        new FacecamLayout(
            false,
            0.72,
            0.04,
            0.26,
            0.3,
            0.36,
            true));

    /// <summary>Raised with a bounded custom crop after pressing Apply.</summary>
    public event Action<FacecamLayout>? FacecamChanged;

    /// <summary>Raised after requesting motion-following analysis.</summary>
    public event Action? FollowRequested;

    /// <summary>Raised when cancelling an analysis that is in progress.</summary>
    public event Action? CancelFollowRequested;

    /// <summary>Raised when removing action-following keyframes.</summary>
    public event Action? ClearFollowRequested;

    /// <summary>Initialise and load controls emitted by WinUI XAML.</summary>
    [SuppressMessage("Performance", "CA1506:Avoid excessive class coupling", Justification = "Generated WinUI InitializeComponent belongs to this XAML part.")]
    public CreatorLayoutInspector()
    {
        // Order matters: ready is set only after the XAML controls exist, and the fields must be
        // filled before Refresh compares the draft with the saved layout.
        InitializeComponent();
        ready = true;
        ShowSavedFacecam();
        Refresh();
    }

    /// <summary>
    /// Apply a fresh immutable snapshot on the UI thread. Draft fields owned by
    /// the user are preserved until a changed save/reset resynchronises them.
    /// </summary>
    /// <param name="newState">Inspector state captured for the selected edit.</param>
    public void Apply(CreatorLayoutInspectorState newState)
    {
        CreatorLayoutInspectorState old = state;
        state = newState;
        // Compares with record equality, so a push that only changes Status or the follow flags
        // keeps the user's unsaved draft.
        if (old.ContextKey != state.ContextKey || old.Facecam != state.Facecam)
        {
            // Overwrites any unsaved draft with the new saved layout.
            ShowSavedFacecam();
        }
        Refresh();
    }

    private void ShowSavedFacecam()
    {
        updating = true;
        try
        {
            FacecamLayout value = state.Facecam;
            (double x, double y, double w, double h) = value.Region;
            // Region fractions are shown as percentages; for example 0.26 shows as 26.
            FacecamX.Value = 100 * x;
            FacecamY.Value = 100 * y;
            FacecamWidth.Value = 100 * w;
            FacecamHeight.Value = 100 * h;
            FacecamShare.Value = 100 * value.SafeShare;
            FacecamOnTop.IsChecked = value.OnTop;
            FacecamEnabled.IsChecked = value.Enabled;
        }
        finally
        {
            updating = false;
        }
    }

    private void Refresh()
    {
        // Editing needs portrait, edit permission and no running analysis, so the inputs freeze
        // while following runs.
        bool editable = state.IsPortrait && state.CanEdit && !state.Following;
        PortraitHint.Visibility = Visible(!state.IsPortrait);
        FacecamEnabled.IsEnabled = editable;
        // Follows the draft checkbox, not the saved Enabled flag.
        FacecamFields.Visibility = Visible(state.IsPortrait && FacecamEnabled.IsChecked == true);
        foreach (Control field in new Control[] { FacecamX, FacecamY, FacecamWidth, FacecamHeight, FacecamShare, FacecamOnTop })
        {
            field.IsEnabled = editable;
        }

        // Null means some field is not finite; changed compares the clamped, normalised draft with
        // the saved layout.
        FacecamLayout? draft = ReadFacecam();
        bool changed = draft != null && !SameLayout(draft, state.Facecam);
        ApplyFacecam.IsEnabled = editable && changed;
        // Reset is also offered when the draft cannot be read, so the user can recover from a
        // cleared box.
        ResetFacecamInputs.IsEnabled = state.IsPortrait && (changed || draft == null);
        // Tests the raw percentages before clamping, with a small tolerance for float error. With
        // X 80 and width 30 the sum is 110, so the hint shows and ReadFacecam would move X to 70.
        BoundsHint.Visibility = Visible(editable &&
            FacecamEnabled.IsChecked == true && draft != null &&
            (FacecamX.Value + FacecamWidth.Value > 100.00001 ||
             FacecamY.Value + FacecamHeight.Value > 100.00001));

        FollowPanel.Visibility = Visible(state.CanFollow || state.Following || state.HasFollowKeys);
        FollowButton.Content = state.Following ? "Looking through the clip…" :
            state.HasFollowKeys ? "Look again" : "Follow the action";
        FollowButton.IsEnabled = state.CanFollow && !state.Following;
        CancelFollowButton.Visibility = Visible(state.Following);
        ClearFollowButton.Visibility = Visible(state.HasFollowKeys);
        ClearFollowButton.IsEnabled = state.CanEdit && !state.Following;
        SourcePreviewWarning.Visibility = Visible(state.IsSourcePreview);
        // An explicit status wins; an empty result hides the label.
        LayoutStatus.Text = state.Status ?? (state.HasFollowKeys ? "Action-following crop is active." : "");
        LayoutStatus.Visibility = Visible(LayoutStatus.Text.Length > 0);
    }

    private static bool SameLayout(FacecamLayout left, FacecamLayout right)
    {
        (double x1, double y1, double w1, double h1) = left.Region;
        (double x2, double y2, double w2, double h2) = right.Region;
        // Uses a tolerance because the percentage round trip can leave tiny float differences that
        // would otherwise count as a change.
        return left.Enabled == right.Enabled && left.OnTop == right.OnTop &&
            Near(left.SafeShare, right.SafeShare) &&
            Near(x1, x2) && Near(y1, y2) && Near(w1, w2) && Near(h1, h2);
    }

    private static bool Near(double a, double b) => Math.Abs(a - b) < 0.0000001;

    private static Visibility Visible(bool visible) => visible ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Parse the host-percentage draft into the player's normalised immutable
    /// snapshot. Returns null instead of applying unverifiable numbers.
    /// </summary>
    private FacecamLayout? ReadFacecam()
    {
        // When the box is unchecked, the result keeps the saved region and only clears Enabled, so
        // any region edits are ignored. If the saved layout is already disabled, the result equals
        // it and Apply stays off.
        if (FacecamEnabled.IsChecked != true)
        {
            return state.Facecam with { Enabled = false };
        }
        // A non-finite field, such as NaN from a cleared box, makes the whole draft unreadable.
        if (!double.IsFinite(FacecamX.Value) || !double.IsFinite(FacecamY.Value) ||
            !double.IsFinite(FacecamWidth.Value) || !double.IsFinite(FacecamHeight.Value) ||
            !double.IsFinite(FacecamShare.Value))
        {
            return null;
        }

        // Width and height are held to 5–100 and share to 15–60 percent. X and Y are then clamped
        // so the region ends by 100; for example X 80 with width 30 becomes x 0.7, w 0.3.
        double width = Math.Clamp(FacecamWidth.Value, 5.0, 100.0);
        double height = Math.Clamp(FacecamHeight.Value, 5.0, 100.0);
        double share = Math.Clamp(FacecamShare.Value, 15.0, 60.0);
        return new FacecamLayout(
            true,
            Math.Clamp(FacecamX.Value, 0.0, 100.0 - width) / 100.0,
            Math.Clamp(FacecamY.Value, 0.0, 100.0 - height) / 100.0,
            width / 100.0,
            height / 100.0,
            share / 100.0,
            FacecamOnTop.IsChecked == true);
    }

    private void OnFacecamToggle(object sender, RoutedEventArgs args)
    {
        if (ready && !updating)
        {
            Refresh();
        }
    }

    private void OnFacecamNumberChanged(NumberBox sender, NumberBoxValueChangedEventArgs args)
    {
        if (ready && !updating)
        {
            Refresh();
        }
    }

    /// <summary>
    /// Throws away the draft and shows the saved layout again.
    /// </summary>
    private void OnResetFacecam(object sender, RoutedEventArgs args)
    {
        ShowSavedFacecam();
        Refresh();
    }

    private void OnApplyFacecam(object sender, RoutedEventArgs args)
    {
        // Repeats the editable check so a click based on an older enabled state emits nothing.
        if (!state.IsPortrait || !state.CanEdit || state.Following)
        {
            return;
        }
        FacecamLayout? value = ReadFacecam();
        // Raises only for a readable draft that differs from the saved layout.
        if (value != null && !SameLayout(value, state.Facecam))
        {
            FacecamChanged?.Invoke(value);
        }
    }

    private void OnFollow(object sender, RoutedEventArgs args)
    {
        // Each follow handler repeats the condition Refresh uses to enable or show its button.
        if (state.CanFollow && !state.Following)
        {
            FollowRequested?.Invoke();
        }
    }

    private void OnCancelFollow(object sender, RoutedEventArgs args)
    {
        if (state.Following)
        {
            CancelFollowRequested?.Invoke();
        }
    }

    private void OnClearFollow(object sender, RoutedEventArgs args)
    {
        if (state.HasFollowKeys && state.CanEdit && !state.Following)
        {
            ClearFollowRequested?.Invoke();
        }
    }
}
