using System.Diagnostics;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.ApplicationModel.DataTransfer;
using Windows.System;
using Windows.UI.Core;
using Button = Microsoft.UI.Xaml.Controls.Button;
using InfoBar = Microsoft.UI.Xaml.Controls.InfoBar;
using MediaPlayerElement = Microsoft.UI.Xaml.Controls.MediaPlayerElement;
using VirtualKeyModifiers = Windows.System.VirtualKeyModifiers;

namespace EvriTor.App.Views;

public sealed partial class LibraryPage : Page, ITrimDraftPage, global::Microsoft.UI.Xaml.Markup.IComponentConnector
{
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.0")]
    [System.Diagnostics.DebuggerNonUserCode]
    public void Connect(int connectionId, object target)
    {
        switch (connectionId)
        {
            case 1:
                global::Microsoft.UI.Xaml.Controls.Page page = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Page>(target);
                ((global::Microsoft.UI.Xaml.FrameworkElement)page).Loaded += this.OnLoaded;
                ((global::Microsoft.UI.Xaml.FrameworkElement)page).Unloaded += this.OnUnloaded;
                break;
            case 2:
                this.Workspace = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                ((global::Microsoft.UI.Xaml.Controls.Grid)this.Workspace).SizeChanged += this.OnWorkspaceSizeChanged;
                break;
            case 3:
                this.Message = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.InfoBar>(target);
                break;
            case 4:
                this.LibraryEmptyCard = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                break;
            case 5:
                this.LibraryWorkspace = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                break;
            case 6:
                this.ClipBrowserColumn = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ColumnDefinition>(target);
                break;
            case 7:
                this.ClipBrowserRow = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RowDefinition>(target);
                break;
            case 8:
                this.ClipDetailRow = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RowDefinition>(target);
                break;
            case 9:
                this.ClipBrowser = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                break;
            case 10:
                this.ClipDetailCard = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                break;
            case 11:
                this.EditorShell = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                ((global::Microsoft.UI.Xaml.Controls.Grid)this.EditorShell).Loaded += this.OnEditorShellLoaded;
                ((global::Microsoft.UI.Xaml.Controls.Grid)this.EditorShell).SizeChanged += this.OnEditorShellSizeChanged;
                break;
            case 12:
                this.EditorHeader = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                break;
            case 13:
                this.EditorBody = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                break;
            case 14:
                this.EditorTimelineArea = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                break;
            case 15:
                this.EditorTimelineViewport = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ScrollViewer>(target);
                break;
            case 16:
                this.Timeline = global::WinRT.CastExtensions.As<EvriTor.App.Views.TrimTimeline>(target);
                break;
            case 17:
                this.CreatorPanel = global::WinRT.CastExtensions.As<EvriTor.App.Views.CreatorWorkspace>(target);
                break;
            case 18:
                this.EditorStageColumn = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ColumnDefinition>(target);
                break;
            case 19:
                this.EditorInspectorColumn = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ColumnDefinition>(target);
                break;
            case 20:
                this.EditorToolRail = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                break;
            case 21:
                this.ViewerCard = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                break;
            case 22:
                this.DetailViewport = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ScrollViewer>(target);
                break;
            case 23:
                this.DetailLayout = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 24:
                this.EditorInspectorTitle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 25:
                this.ExportFeedback = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 26:
                this.CreatorSourceNotice = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 27:
                this.CreatorPreviewControls = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 28:
                this.EditorInspectorSlot = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ContentControl>(target);
                break;
            case 29:
                this.EditorLayoutOptions = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 30:
                this.EditPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 31:
                this.FileActionsPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 32:
                this.ClipDetails = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 33:
                this.ToolsNotice = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 34:
                this.InstallToolsButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.InstallToolsButton).Click += this.OnInstallTools;
                break;
            case 35:
                this.RetryButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.RetryButton).Click += this.OnRetry;
                break;
            case 36:
                this.LocateButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.LocateButton).Click += this.OnLocate;
                break;
            case 37:
                this.PreciseTiming = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Expander>(target);
                break;
            case 38:
                this.CaptionsSection = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Expander>(target);
                break;
            case 39:
                this.ReviewButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.ReviewButton).Click += this.OnSaveReview;
                break;
            case 40:
                this.SpeechSetupButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.SpeechSetupButton).Click += this.OnSpeechSetup;
                break;
            case 41:
                this.TranscribeButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.TranscribeButton).Click += this.OnTranscribe;
                break;
            case 42:
                this.CaptionFeedback = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 43:
                this.ShowCaptionsOnVideoBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.CheckBox>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.ShowCaptionsOnVideoBox).Click += this.OnShowCaptionsChanged;
                break;
            case 44:
                this.CaptionList = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ItemsControl>(target);
                break;
            case 45:
                this.CaptionSavedStatus = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 46:
                this.IncludeCaptionsBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.CheckBox>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.IncludeCaptionsBox).Click += this.OnCaptionExportOptionChanged;
                break;
            case 47:
                this.BurnCaptionsBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.CheckBox>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.BurnCaptionsBox).Click += this.OnCaptionExportOptionChanged;
                break;
            case 48:
                this.CaptionExportHint = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 50:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.HyperlinkButton>(target))).Click += this.OnCaptionPlay;
                break;
            case 51:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.HyperlinkButton>(target))).Click += this.OnCaptionSplit;
                break;
            case 52:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.HyperlinkButton>(target))).Click += this.OnCaptionMerge;
                break;
            case 53:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.HyperlinkButton>(target))).Click += this.OnCaptionDelete;
                break;
            case 54:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target))).Click += this.OnCancelEdit;
                break;
            case 55:
                this.StartBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.NumberBox>(target);
                this.StartBox.ValueChanged += this.OnTrimFieldChanged;
                break;
            case 56:
                this.EndBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.NumberBox>(target);
                this.EndBox.ValueChanged += this.OnTrimFieldChanged;
                break;
            case 57:
                this.AspectBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.AspectBox).SelectionChanged += this.OnAspectChanged;
                break;
            case 58:
                this.CropControls = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 59:
                this.CropHint = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 60:
                this.CenterCropButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                break;
            case 61:
                this.CreatorRenderButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.CreatorRenderButton).Click += this.OnRenderCreatorPreview;
                break;
            case 62:
                this.CreatorSourceButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.CreatorSourceButton).Click += this.OnRestoreCreatorSource;
                break;
            case 63:
                this.ExportStatus = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 64:
                this.EditProgress = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ProgressBar>(target);
                break;
            case 65:
                this.CancelEditButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.CancelEditButton).Click += this.OnCancelEdit;
                break;
            case 66:
                this.ShowExportButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.ShowExportButton).Click += this.OnShowExport;
                break;
            case 67:
                this.OpenExportsButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.HyperlinkButton>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.OpenExportsButton).Click += this.OnOpenExports;
                break;
            case 68:
                this.EditorStage = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                break;
            case 69:
                this.EditorTransport = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                break;
            case 70:
                this.PlaybackTime = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 71:
                this.FullScreenButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                break;
            case 72:
                this.PlaybackControls = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 73:
                this.TrimControls = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 74:
                this.SetStartButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.SetStartButton).Click += this.OnSetStart;
                break;
            case 75:
                this.SetEndButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.SetEndButton).Click += this.OnSetEnd;
                break;
            case 76:
                this.PlaySelectionButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.PlaySelectionButton).Click += this.OnPlaySelection;
                break;
            case 77:
                this.LoopToggle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.LoopToggle).Click += this.OnLoopChanged;
                break;
            case 78:
                this.BackButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.BackButton).Click += this.OnSkipBack;
                break;
            case 79:
                this.PreviousFrameButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.PreviousFrameButton).Click += this.OnPreviousFrame;
                break;
            case 80:
                this.PlayPauseButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.PlayPauseButton).Click += this.OnPlayPause;
                break;
            case 81:
                this.NextFrameButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.NextFrameButton).Click += this.OnNextFrame;
                break;
            case 82:
                this.ForwardButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.ForwardButton).Click += this.OnSkipForward;
                break;
            case 83:
                this.Preview = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MediaPlayerElement>(target);
                break;
            case 84:
                this.CropOverlay = global::WinRT.CastExtensions.As<EvriTor.App.Views.ReframeOverlay>(target);
                break;
            case 85:
                this.CaptionOverlay = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                break;
            case 86:
                this.CreatorRenderedVideo = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MediaPlayerElement>(target);
                break;
            case 87:
                this.CaptionOverlayText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 88:
                this.EditorToolRailSlot = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 89:
                this.EditorHeaderGrid = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                break;
            case 90:
                this.ClipHeader = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 91:
                this.EditorHeaderActions = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 92:
                this.EditorHistorySlot = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 93:
                this.ExportButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.ExportButton).Click += this.OnExport;
                break;
            case 94:
                this.EditorMoreButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                break;
            case 95:
                this.EditorFocusButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.EditorFocusButton).Click += this.OnEditorFocusToggle;
                break;
            case 96:
                this.EditorMoreFlyout = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Flyout>(target);
                break;
            case 97:
                this.ExportAsButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.ExportAsButton).Click += this.OnExportAs;
                break;
            case 98:
                this.SaveRangeButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.SaveRangeButton).Click += this.OnSaveRange;
                break;
            case 99:
                this.RevealButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.RevealButton).Click += this.OnReveal;
                break;
            case 100:
                this.SaveCopyButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.SaveCopyButton).Click += this.OnSaveCopy;
                break;
            case 101:
                this.DeleteButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.DeleteButton).Click += this.OnDelete;
                break;
            case 102:
                this.EditorUndoButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                break;
            case 103:
                this.EditorRedoButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                break;
            case 104:
                this.EditorSaveButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                break;
            case 105:
                this.ReviewRow = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 106:
                this.RatingConflict = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 107:
                this.UseAccountRatingButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.UseAccountRatingButton).Click += this.OnUseAccountRating;
                break;
            case 108:
                this.KeepLocalRatingButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.KeepLocalRatingButton).Click += this.OnKeepLocalRating;
                break;
            case 109:
                this.DecisionBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.DecisionBox).SelectionChanged += this.OnDecisionChanged;
                break;
            case 110:
                this.RatingStatus = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 111:
                this.StarsRating = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RatingControl>(target);
                break;
            case 112:
                this.ClearRatingButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.HyperlinkButton>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.ClearRatingButton).Click += this.OnClearRating;
                break;
            case 113:
                this.NameBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBox>(target);
                ((global::Microsoft.UI.Xaml.UIElement)this.NameBox).LostFocus += this.OnNameLostFocus;
                ((global::Microsoft.UI.Xaml.UIElement)this.NameBox).KeyDown += this.OnNameKeyDown;
                break;
            case 114:
                this.EditorMediaMetadata = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 115:
                this.BrowserCompactColumn = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ColumnDefinition>(target);
                break;
            case 116:
                this.BrowserFiltersRow = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RowDefinition>(target);
                break;
            case 117:
                this.SearchBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBox>(target);
                this.SearchBox.TextChanged += this.OnSearchChanged;
                break;
            case 118:
                this.BrowserFilters = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                break;
            case 119:
                this.BulkBar = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                break;
            case 120:
                this.ClipList = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ListView>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.ClipList).SelectionChanged += this.OnSelectionChanged;
                break;
            case 121:
                this.BrowserFooter = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 122:
                this.ListStatus = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 123:
                this.ShortcutHint = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 125:
                this.BulkCount = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 126:
                this.BulkKeepButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.BulkKeepButton).Click += this.OnBulkKeep;
                break;
            case 127:
                this.BulkCutButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.BulkCutButton).Click += this.OnBulkCut;
                break;
            case 128:
                this.BulkExportButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.BulkExportButton).Click += this.OnBulkExport;
                break;
            case 129:
                this.BulkDeleteButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.BulkDeleteButton).Click += this.OnBulkDelete;
                break;
            case 130:
                this.FilterBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.FilterBox).SelectionChanged += this.OnViewOptionsChanged;
                break;
            case 131:
                this.SortBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.SortBox).SelectionChanged += this.OnViewOptionsChanged;
                break;
            case 132:
                this.MoreButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.DropDownButton>(target);
                break;
            case 133:
                this.SelectAllItem = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                this.SelectAllItem.Click += this.OnSelectAll;
                break;
            case 134:
                this.ExportKeepItem = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                this.ExportKeepItem.Click += this.OnExportAllKeep;
                break;
            case 135:
                this.DeleteCutItem = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                this.DeleteCutItem.Click += this.OnDeleteAllCut;
                break;
            case 136:
                this.EmptyState = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 137:
                this.CaptureMomentButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.CaptureMomentButton).Click += this.OnCaptureMoment;
                break;
            case 138:
                this.LibraryIntro = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            default:
                break;
        }
        this._contentLoaded = true;
    }
}
