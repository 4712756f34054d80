/*
 * Exposes a timeline trim handle to UI Automation as a slider. Its peer reads the owning
 * timeline's session range to report the handle's current boundary and how far it may move, and
 * passes edits on to the owner's SetBoundary. IsStart picks which boundary the handle stands for.
 * With no owner, every range value reads as zero.
 */
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;

namespace EvriTor.App.Views;

/// <summary>Trim boundary handle on the timeline.</summary>
public sealed class TrimHandle : ContentControl
{
    internal TrimTimeline? Owner { get; set; }
    internal bool IsStart { get; set; }
    protected override AutomationPeer OnCreateAutomationPeer() => new HandlePeer(this);

    /// <summary>Exposes an editable trim boundary as a screen-reader range value.</summary>
    private sealed class HandlePeer : FrameworkElementAutomationPeer, IRangeValueProvider
    {
        private readonly TrimHandle handle;

        public HandlePeer(TrimHandle handle) : base(handle) => this.handle = handle;

        /// <summary>
        /// Editing needs an owner reporting both editing and playback as ready, plus an enabled
        /// handle. A null owner compares as not true, so it reads as read-only.
        /// </summary>
        public bool IsReadOnly => handle.Owner?.EditingEnabled != true || handle.Owner?.PlaybackReady != true ||
            !handle.IsEnabled;
        public double LargeChange => 1;
        public double SmallChange => .1;
        public double Maximum
        {
            get
            {
                var owner = handle.Owner;
                // Keeps the start at least 0.25 before the end. The end may go no further than the
                // duration or start plus MaximumLength. For example, start 2, maximum length 10
                // and duration 30 give an end range of 2.25 to 12.
                return owner is null ? 0 : handle.IsStart
                    ? owner.Session.Range.End - .25
                    : Math.Min(owner.Session.Duration, owner.Session.Range.Start + owner.Session.MaximumLength);
            }
        }
        public double Minimum
        {
            get
            {
                var owner = handle.Owner;
                // The start may not be earlier than the end minus MaximumLength, and never below
                // zero. For example, end 5 and maximum length 10 give a minimum of 0.
                return owner is null ? 0 : handle.IsStart
                    ? Math.Max(0, owner.Session.Range.End - owner.Session.MaximumLength)
                    : owner.Session.Range.Start + .25;
            }
        }
        public double Value
        {
            get
            {
                var owner = handle.Owner;
                return owner is null ? 0 : handle.IsStart ? owner.Session.Range.Start : owner.Session.Range.End;
            }
        }

        protected override string GetClassNameCore() => nameof(TrimHandle);
        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Slider;
        /// <summary>
        /// Returning this for RangeValue makes the peer itself the range-value provider.
        /// </summary>
        protected override object? GetPatternCore(PatternInterface pattern) =>
            pattern == PatternInterface.RangeValue ? this : base.GetPatternCore(pattern);
        protected override string GetNameCore() => handle.IsStart ? "Trim start" : "Trim end";

        public void SetValue(double value)
        {
            // IsReadOnly is true whenever Owner is null, so the dereference below only runs with
            // an owner present.
            if (IsReadOnly) throw new InvalidOperationException("Trim editing is unavailable.");
            handle.Owner!.SetBoundary(value, handle.IsStart);
        }
    }
}
