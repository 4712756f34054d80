/*
 * A WinUI editing workspace that draws tool toggles, undo/redo/save, action buttons, a speed
 * picker, a playhead slider and a lane timeline from an immutable CreatorWorkspaceState. Apply
 * swaps in a new state and compares it with the previous one to decide whether the tool buttons
 * and the timeline canvas must be rebuilt. User input never edits the state here: each handler
 * builds a CreatorWorkspaceCommand and raises CommandRequested through Request, which drops
 * everything while the state is Busy, and the new state is expected to come back through Apply.
 * RegisterHost can move the tools, undo/redo/save and inspector into external controls, and the
 * Hosted properties fall back to this control's own elements otherwise.
 */
using System.Collections.Immutable; using System.Linq; using Microsoft.UI.Input; using Microsoft.UI.Xaml; using Microsoft.UI.Xaml.Automation; using Microsoft.UI.Xaml.Controls; using Microsoft.UI.Xaml.Controls.Primitives; using Microsoft.UI.Xaml.Input; using Microsoft.UI.Xaml.Media; namespace EvriTor.App.Views;
public sealed partial class CreatorWorkspace : UserControl
{
    /// <summary>
    /// SpeedBox item indexes match this array's indexes. Apply maps a speed to an index and
    /// OnSpeedChanged maps the index back.
    /// </summary>
    private static readonly double[] Speeds=[.25,.5,.75,1,1.25,1.5,2,3,4];
    /// <summary>
    /// The initial state has no tools, no items, zero duration and no capabilities, so every
    /// capability-gated action stays collapsed until a real state is applied.
    /// </summary>
    private CreatorWorkspaceState state=new(CreatorTool.Trim,ImmutableArray<CreatorTool>.Empty,ImmutableArray<CreatorWorkspaceItem>.Empty,0,0,null,null,false,false,false,false,false,false,false,CreatorCapabilities.None);
    private bool hostRegistered,compactRail;
    private StackPanel? hostTools;
    private Button? hostUndo,hostRedo,hostSave;
    private ContentControl? hostInspector;
    /// <summary>
    /// width is the laid-out timeline surface width in pixels, set by RebuildTimeline. duration and
    /// playhead hold the clamped output times in seconds.
    /// </summary>
    private double width=360,zoom=1,duration,playhead;
    /// <summary>
    /// Set while code writes control values, so the slider and speed handlers don't echo those
    /// writes back as Seek or SetSpeed commands.
    /// </summary>
    private bool updating;
    private const double HeaderWidth=64,RulerHeight=24,LaneHeight=38,MaxTimelineWidth=16384;
    private StackPanel HostedTools=>hostTools??ToolStrip; private Button HostedUndo=>hostUndo??UndoButton; private Button HostedRedo=>hostRedo??RedoButton;
    private Button HostedSave=>hostSave??SaveButton; private ContentControl HostedInspector=>hostInspector??InspectorHost; internal bool IsHostRegistered=>hostRegistered;
    internal void RegisterHost(StackPanel toolSlot,Button undo,Button redo,Button save,ContentControl inspector)
    {
        // Only the first registration counts, so the click handlers are never attached twice.
        if(hostRegistered)return;hostRegistered=true;hostTools=toolSlot;hostUndo=undo;hostRedo=redo;hostSave=save;hostInspector=inspector;
        // Rebuilding the tools and reapplying the current state moves the tool buttons and the
        // enabled flags onto the newly hosted controls.
        undo.Click+=OnUndo;redo.Click+=OnRedo;save.Click+=OnSave;HostedToolRow.Visibility=Visibility.Visible;HostedTools.Orientation=Orientation.Vertical;RebuildTools();Apply(state);
    }
    internal bool OwnsElement(DependencyObject element)
    {
        // Walks up the visual tree from the element and reports true as soon as it meets this
        // control or any control it is currently using.
        for(DependencyObject? candidate=element;candidate!=null;candidate=VisualTreeHelper.GetParent(candidate))
            if(ReferenceEquals(candidate,this)||ReferenceEquals(candidate,HostedTools)||ReferenceEquals(candidate,HostedInspector)||ReferenceEquals(candidate,HostedUndo)||ReferenceEquals(candidate,HostedRedo)||ReferenceEquals(candidate,HostedSave))return true;
        return false;
    }
    internal void ApplyRailMetrics(bool compact)
    {
        compactRail=compact;HostedTools.Spacing=compact?2:4;
        foreach(UIElement child in HostedTools.Children)
        {
            if(child is not FrameworkElement element)continue;
            // Every rail child gets the same 56-pixel width. Only the height and spacing depend on
            // compact.
            element.Width=56;element.Height=compact?38:46;element.MinWidth=0;element.MinHeight=0;element.Margin=new(0);
            if(element is Control control)
            {
                control.Padding=new(2,0,2,0);control.FontSize=compact?10:11;
                control.HorizontalContentAlignment=HorizontalAlignment.Center;control.VerticalContentAlignment=VerticalAlignment.Center;
                // Only buttons whose content is still the plain tool name are converted. After
                // conversion the content is a StackPanel, so later calls only restyle them.
                if(control is ContentControl button&&button.Content is string tool)
                {
                    // RebuildTools already sets a name, so this only fills the name in for buttons
                    // that have none.
                    if(string.IsNullOrEmpty(AutomationProperties.GetName(button)))AutomationProperties.SetName(button,tool);
                    string glyph=tool switch{"Trim"=>"\uE8AC","Cut & speed"=>"\uE8C6","Text"=>"\uE8D2","Captions"=>"\uE7F0","Look"=>"\uE722","Sound"=>"\uE8D6","Layout"=>"\uE8A9",_=>"\uE712"};
                    var rail=new StackPanel{Spacing=2};rail.Children.Add(new FontIcon{Glyph=glyph,FontSize=13});
                    // "Cut & speed" is shortened to "Cuts" to fit the narrow rail.
                    rail.Children.Add(new TextBlock{Text=tool=="Cut & speed"?"Cuts":tool,TextAlignment=TextAlignment.Center});
                    button.Content=rail;
                }
            }
        }
    }
    public event Action<CreatorWorkspaceCommand>? CommandRequested;
    /// <summary>
    /// The constructor's Apply passes the same state as the previous one, so no tool or timeline
    /// rebuild happens yet.
    /// </summary>
    public CreatorWorkspace(){InitializeComponent();SpeedBox.ItemsSource=Speeds.Select(SpeedLabel).ToArray();Apply(state);}
    public void SetInspector(UIElement? inspector){HostedInspector.Content=inspector;HostedInspector.Visibility=inspector==null?Visibility.Collapsed:Visibility.Visible;}
    public void Apply(CreatorWorkspaceState newState)
    {
        var previous=state; state=newState;
        // A non-finite duration becomes 0. Any other value is clamped to 0..30 days (2,592,000
        // seconds).
        duration=double.IsFinite(state.OutputDuration)?Math.Clamp(state.OutputDuration,0,TimeSpan.FromDays(30).TotalSeconds):0;
        // An item is selected only when both its Id and its Lane match the selection.
        var selectedItem=state.Items.FirstOrDefault(IsSelected);
        updating=true;
        try
        {
            // Tool buttons are recreated only when the tool list, the active tool or Busy changes.
            if(!previous.SupportedTools.SequenceEqual(state.SupportedTools)||previous.Tool!=state.Tool||previous.Busy!=state.Busy)
                RebuildTools();
            HostedUndo.IsEnabled=state.CanUndo&&!state.Busy;HostedRedo.IsEnabled=state.CanRedo&&!state.Busy;HostedSave.IsEnabled=state.CanSave&&!state.Busy;
            ConfigureAction(SplitButton,CreatorCapabilities.Split,state.CanSplit);
            ConfigureAction(DeleteButton,CreatorCapabilities.Delete,state.CanDelete&&selectedItem!=null);
            // Speed can only be changed when the selected item is on the video lane.
            ConfigureAction(SpeedBox,CreatorCapabilities.Speed,selectedItem is{Lane:CreatorLane.Video});
            ConfigureAction(TextButton,CreatorCapabilities.AddText,duration>0);
            ConfigureAction(ZoomButton,CreatorCapabilities.AddZoom,duration>0);
            ConfigureAction(SnapButton,CreatorCapabilities.Snap,duration>0);
            SnapButton.IsChecked=state.Snap;
            // A speed that matches no entry within 0.00001, for example 1.1, gives -1 and an empty
            // selection. Because updating is set, this write raises no SetSpeed command.
            SpeedBox.SelectedIndex=selectedItem!=null&&selectedItem.Lane==CreatorLane.Video?Array.FindIndex(Speeds,speed=>Math.Abs(speed-selectedItem.Speed)<.00001d):-1;
            // The maximum is kept at 0.01 or more so the slider has a nonzero range when the
            // duration is 0.
            PlayheadSlider.Maximum=Math.Max(.01,duration);PlayheadSlider.IsEnabled=duration>0&&!state.Busy;
            if(previous.OutputDuration!=state.OutputDuration||!previous.Items.SequenceEqual(state.Items)||previous.SelectedId!=state.SelectedId||
               previous.SelectedLane!=state.SelectedLane||previous.Busy!=state.Busy)
                RebuildTimeline();
            UpdateZoomButtons();
        }finally{updating=false;}
        // Runs after updating is cleared. SetPlayhead sets the flag itself and then restores its
        // earlier value.
        SetPlayhead(state.OutputPlayhead);
    }
    public void SetPlayhead(double outputSeconds)
    {
        playhead=double.IsFinite(outputSeconds)?Math.Clamp(outputSeconds,0,duration):0;bool previous=updating;updating=true;
        try{PlayheadSlider.Value=playhead;TimelineClock.Text=$"{Clock(playhead)} / {Clock(duration)}";TimelinePlayheadTransform.X=Position(playhead);TimelinePlayhead.Visibility=duration>0?Visibility.Visible:Visibility.Collapsed;}
        finally{updating=previous;}
    }
    private void ConfigureAction(Control control,CreatorCapabilities capability,bool enabled)
		{ bool visible=state.Capabilities.HasFlag(capability); control.Visibility=visible?Visibility.Visible:Visibility.Collapsed; control.IsEnabled=visible&&enabled&&!state.Busy; }
    private void RebuildTools()
    {
        // Remembers whether a tool button had keyboard focus, so focus can move to the new active
        // button after the rebuild.
        var focusedTool=XamlRoot==null?null:FocusManager.GetFocusedElement(XamlRoot) as ToggleButton;bool restoreFocus=focusedTool!=null&&HostedTools.Children.Contains(focusedTool);
        HostedTools.Children.Clear();
        foreach(var tool in state.SupportedTools.Distinct())
        {
            bool active=tool==state.Tool;var button=new ToggleButton{Content=ToolName(tool),IsChecked=active,IsEnabled=!state.Busy,Padding=new(10,5,10,5)};
            AutomationProperties.SetName(button,$"{ToolName(tool)} tool");
            // A click toggles the button by itself, so IsChecked is reset to the current state
            // until the host applies the new tool.
            button.Click+=(_,_)=>{button.IsChecked=state.Tool==tool;Request(new(CreatorCommandKind.SelectTool,Tool:tool));};
            HostedTools.Children.Add(button);
            if(restoreFocus&&active)button.Focus(FocusState.Programmatic);
        }
        // The new buttons hold plain string content again, so the rail styling and icons have to
        // be reapplied.
        if (IsHostRegistered) ApplyRailMetrics(compactRail);
    }
    private bool IsSelected(CreatorWorkspaceItem item)=>item.Id==state.SelectedId&&item.Lane==state.SelectedLane;
    private static string ToolName(CreatorTool tool)=>tool==CreatorTool.CutAndSpeed?"Cut & speed":tool.ToString();
    private static string SpeedLabel(double speed)=>speed.ToString("0.##",System.Globalization.CultureInfo.CurrentCulture)+"×";
    /// <summary>
    /// For example, 75.5 gives "1:15.50" and 3725 gives "1:02:05.00".
    /// </summary>
    private static string Clock(double seconds){var time=TimeSpan.FromSeconds(seconds);return time.TotalHours>=1?time.ToString(@"h\:mm\:ss\.ff"):time.ToString(@"m\:ss\.ff");}
    /// <summary>
    /// Maps seconds to x after the header, leaving an 8-pixel right margin. For example, with width
    /// 1000 and duration 100, 50 s maps to 64 + 0.5 × 928 = 528.
    /// </summary>
    private double Position(double seconds)=>HeaderWidth+(duration>0?seconds/duration*(width-HeaderWidth-8):0);
    private void RebuildTimeline()
    {
        // The viewport width minus 1, with a floor of 320, is scaled by zoom and clamped to
        // 320..16384.
        width=Math.Clamp(Math.Max(320,TimelineViewport.ActualWidth-1)*zoom,320,MaxTimelineWidth);
        // The video lane is always shown. Other lanes appear in enum order only if some item uses
        // them.
        var lanes=Enum.GetValues<CreatorLane>().Where(lane=>lane==CreatorLane.Video||state.Items.Any(item=>item.Lane==lane)).ToArray();
        // Records the (Id, Lane) tag of a focused tile so the tile rebuilt for the same item can
        // take focus back.
        var focusedCanvasChild=XamlRoot==null?null:FocusManager.GetFocusedElement(XamlRoot) as ToggleButton;var restoreTarget=focusedCanvasChild!=null&&TimelineCanvas.Children.Contains(focusedCanvasChild)?focusedCanvasChild.Tag as (Guid Id,CreatorLane Lane)?:null;
        TimelineSurface.Width=width;TimelineSurface.Height=RulerHeight+lanes.Length*LaneHeight;TimelineCanvas.Children.Clear();
        // With no duration the surface keeps its size but has no ruler and no tiles.
        if(duration<=0)return;
        // Aims for about one ruler label per 92 pixels, then rounds up to a power of ten times a
        // power of two. For example, duration 100 and width 1000 give 100 / 10.17 ≈ 9.83, and the
        // doubling runs 1, 2, 4, 8, 16, so labels fall every 16 s.
        var interval=Math.Max(.1,duration/Math.Max(1,(width-HeaderWidth)/92));
        double nice=Math.Pow(10,Math.Floor(Math.Log10(interval)));
        while(nice<interval)nice*=2;
        // Labels closer than 52 pixels to the right edge are skipped.
        for(double time=0;time<=duration&&Position(time)<width-52;time+=nice)AddLabel(Clock(time),Position(time),4);
        for(int lane=0;lane<lanes.Length;lane++)
        {
            var current=lanes[lane];double top=RulerHeight+lane*LaneHeight;AddLabel(current.ToString(),8,top+9);
            // Items with non-finite bounds, an empty or reversed range, or a range entirely
            // outside 0..duration are skipped.
            foreach(var item in state.Items.Where(item=>item.Lane==current&&double.IsFinite(item.Start)&&double.IsFinite(item.End)&&item.End>item.Start&&item.End>0&&item.Start<duration))
            {
                // Items that overlap the edges are clamped, so only the visible part is drawn.
                var start=Math.Clamp(item.Start,0,duration);var end=Math.Clamp(item.End,0,duration);
				var text=item.Lane==CreatorLane.Video?$"{item.Label} · {SpeedLabel(item.Speed)}":item.Label;
				var description=$"{text}, {Clock(start)} to {Clock(end)}";
				// The source range is described only when both ends are finite and within 0..30
				// days.
				if(item.SourceStart is double sourceStart&&item.SourceEnd is double sourceEnd&&double.IsFinite(sourceStart)&&double.IsFinite(sourceEnd)&&sourceStart>=0&&sourceStart<=2_592_000&&sourceEnd>=0&&sourceEnd<=2_592_000)description+=$", source {Clock(sourceStart)} to {Clock(sourceEnd)}";
				// Each tile is at least 1 pixel wide and 2 pixels shorter than its span, which
				// leaves a gap between adjacent tiles.
				var tile=new ToggleButton{BorderThickness=new(1),Content=new TextBlock{Text=text,TextTrimming=TextTrimming.CharacterEllipsis},IsChecked=IsSelected(item),IsEnabled=!state.Busy,Tag=(item.Id,item.Lane),Padding=new(3),MinWidth=1,Height=32,MinHeight=0,Width=Math.Max(1,Position(end)-Position(start)-2)};
				AutomationProperties.SetName(tile,description);ToolTipService.SetToolTip(tile,description);
				tile.Click+=(_,_)=>{tile.IsChecked=IsSelected(item);Request(new(CreatorCommandKind.SelectItem,item.Id,Lane:item.Lane));};
				Canvas.SetLeft(tile,Position(start));Canvas.SetTop(tile,top+3);TimelineCanvas.Children.Add(tile);
				if(restoreTarget is ({} id,var currentItemLane)&&id==item.Id&&currentItemLane==item.Lane)tile.Focus(FocusState.Programmatic);
			}
        }
    }
    private void AddLabel(string text,double left,double top)
    {var label=new TextBlock{Text=text,FontSize=11,IsHitTestVisible=false,Opacity=.82};Canvas.SetLeft(label,left);Canvas.SetTop(label,top);TimelineCanvas.Children.Add(label);}
    /// <summary>
    /// Changes of under 1 pixel in width are ignored, so height-only resizes don't rebuild the
    /// canvas.
    /// </summary>
    private void OnViewportSizeChanged(object sender,SizeChangedEventArgs args){if(Math.Abs(args.NewSize.Width-args.PreviousSize.Width)<1)return;RebuildTimeline();SetPlayhead(playhead);}
    private void OnTimelinePointerPressed(object sender,PointerRoutedEventArgs args)
		{ if(ReferenceEquals(args.OriginalSource,TimelineCanvas)==false||duration<=0||state.Busy)return; var point=args.GetCurrentPoint(TimelineCanvas); if(!point.Properties.IsLeftButtonPressed&&point.PointerDeviceType==Microsoft.UI.Input.PointerDeviceType.Mouse)return; if(point.Position.X<HeaderWidth)return; Request(new(CreatorCommandKind.Seek,Value:Math.Clamp((point.Position.X-HeaderWidth)/(width-HeaderWidth-8),0,1)*duration));}
    /// <summary>
    /// Only user drags reach here, because programmatic writes happen while updating is set.
    /// </summary>
    private void OnPlayheadChanged(object sender,RangeBaseValueChangedEventArgs args){if(!updating&&duration>0)Request(new(CreatorCommandKind.Seek,Value:Math.Clamp(args.NewValue,0,duration)));}
    private void OnUndo(object sender,RoutedEventArgs args)=>Request(new(CreatorCommandKind.Undo));private void OnRedo(object sender,RoutedEventArgs args)=>Request(new(CreatorCommandKind.Redo));
    private void OnSave(object sender,RoutedEventArgs args)=>Request(new(CreatorCommandKind.Save));private void OnSplit(object sender,RoutedEventArgs args)=>Request(new(CreatorCommandKind.Split,Value:playhead));
    private void OnDelete(object sender,RoutedEventArgs args)=>Request(new(CreatorCommandKind.Delete,state.SelectedId,Lane:state.SelectedLane));
    private void OnAddText(object sender,RoutedEventArgs args)=>Request(new(CreatorCommandKind.AddText,Value:playhead));
    private void OnAddZoom(object sender,RoutedEventArgs args)=>Request(new(CreatorCommandKind.AddZoom,Value:playhead));
    private void OnSnap(object sender,RoutedEventArgs args)
    {
        // The button stays bound to the state, and the request asks for the opposite value (1
        // turns snapping on, 0 turns it off).
        SnapButton.IsChecked=state.Snap;
        Request(new(
            CreatorCommandKind.SetSnap,
            Value: state.Snap ? 0 : 1));
    }
    private void OnSpeedChanged(object sender,SelectionChangedEventArgs args)
		{ if(!updating&&SpeedBox.SelectedIndex>=0&&SpeedBox.SelectedIndex<Speeds.Length&&state.SelectedLane==CreatorLane.Video)Request(new(CreatorCommandKind.SetSpeed,state.SelectedId,Speeds[SpeedBox.SelectedIndex],Lane:CreatorLane.Video)); }
    /// <summary>
    /// Each zoom step scales by 1.6, and Fit returns to 1, where the timeline fills the viewport.
    /// </summary>
    private void OnZoomOut(object sender,RoutedEventArgs args)=>SetZoom(zoom/1.6);private void OnZoomIn(object sender,RoutedEventArgs args)=>SetZoom(zoom*1.6);private void OnFit(object sender,RoutedEventArgs args)=>SetZoom(1);
    /// <summary>
    /// Zoom is capped at 24 and at the level that keeps the width within 16384 pixels. For example,
    /// a 1001-pixel viewport allows 16384 / 1000 = 16.384.
    /// </summary>
    private double MaxZoom=>Math.Max(1,Math.Min(24,MaxTimelineWidth/Math.Max(320,TimelineViewport.ActualWidth-1)));
    private void UpdateZoomButtons(){ZoomOutButton.IsEnabled=FitButton.IsEnabled=duration>0&&zoom>1.001;ZoomInButton.IsEnabled=duration>0&&zoom<MaxZoom-.001;}
    private void SetZoom(double value)
    {
        // Captures where the playhead sits inside the viewport, so the scroll after rebuilding
        // keeps it at the same on-screen x.
        double visibleLeft=Position(playhead)-TimelineViewport.HorizontalOffset;
        zoom=Math.Clamp(value,1,MaxZoom);RebuildTimeline();SetPlayhead(playhead);UpdateZoomButtons();
        // At zoom 1 the view scrolls back to the start. The final true turns off the scroll
        // animation.
        _=TimelineViewport.ChangeView(zoom==1?0:Math.Max(0,Position(playhead)-visibleLeft),null,null,true);
    }
		/// <summary>
		/// While Busy every command is dropped, including commands from handlers that have already
		/// reset their controls.
		/// </summary>
		private void Request(CreatorWorkspaceCommand command) { if(!state.Busy) CommandRequested?.Invoke(command); }
}
