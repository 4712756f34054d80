/*
 * Holds the library page's instance state as fields: caption-save tracking, a creator edit project
 * with its history and inspectors, separate preview players, the main preview media, cancellation
 * sources for edits, thumbnails and sound probing, trim bookkeeping, and two key constants.
 */
using EvriTor.Core.Clips;
using EvriTor.Core.Media;
using EvriTor.Core.Telemetry;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.Windows.Storage.Pickers;
using Windows.Media.Core;
using Windows.Media.Playback;
using Windows.Storage;
using Windows.System;
using Windows.UI;
using WinRT.Interop;
using DispatcherQueueTimer = Microsoft.UI.Dispatching.DispatcherQueueTimer;

namespace EvriTor.App.Views;

/// <summary>
/// The clip library. It lists the clips, previews the selected one through a
/// <see cref="MediaPlayerElement"/>, and trims, reframes, captions and exports it.
/// </summary>
public sealed partial class LibraryPage : Page, ITrimDraftPage
{
    private string? captionsClipId;
    private DispatcherQueueTimer? captionSaveTimer;
    private bool captionsDirty;
    private bool retiming;
    /// <summary>
    /// A const can only be initialized from another constant, so CreatorEditProject.MaximumSegments
    /// must itself stay a const for this line to compile.
    /// </summary>
    private const int MaximumCreatorPieces = CreatorEditProject.MaximumSegments;
    /// <summary>
    /// Starts from CreatorEditProject.Empty, so the history is non-null from construction.
    /// </summary>
    private CreatorEditHistory creatorHistory = new(CreatorEditProject.Empty);
    private CreatorEditProject? savedCreatorProject;
    private string? creatorClipId;
    private bool creatorReadFailed;
    private CreatorTool creatorTool;
    private Guid? creatorSelection;
    private CreatorLane? creatorSelectedLane;
    private double creatorPlayhead;
    /// <summary>
    /// The null! initializer only silences the nullable warning. This field and the other
    /// inspectors declared the same way hold null until something assigns them.
    /// </summary>
    private CreatorLayoutInspector creatorLayoutInspector = null!;
    private bool creatorFollowing;
    private string creatorFollowStatus = "";
    private CreatorLookInspector creatorLookInspector = null!;
    private CreatorOverlayInspector creatorOverlayInspector = null!;
    private MediaPlayer? creatorPreviewPlayer;
    private MediaSource? creatorPreviewSource;
    private DispatcherTimer? creatorPreviewClock;
    private string? creatorPreviewDirectory;
    private CreatorSoundInspector creatorSoundInspector = null!;
    private CancellationTokenSource? creatorSoundProbe;
    private int? creatorSourceTrackCount;
    private string creatorSoundStatus = "";
    /// <summary>
    /// Readonly, so these three references can only be set in a constructor or initializer and stay
    /// fixed for the page's lifetime.
    /// </summary>
    private readonly MainWindow window;
    private readonly VideoViewer viewer;
    private readonly EditorTelemetrySession editorTelemetry;
    private MediaPlayer? player;
    private MediaSource? media;
    private bool editorHostWired;
    private bool visible;
    private string? requestedClipId;
    private CancellationTokenSource? editCancellation;
    private string? exportedPath;
    private bool ratingReady;
    private bool captionActivity;
    private string? loadedClipId;
    private bool loadingDetail;
    private CornerRadius? cardRadiusDefault;
    private bool editorFocusChangePending;

    /// <summary>
    /// Because these are const, they can be used as case labels in a switch over VirtualKey.
    /// </summary>
    private const VirtualKey Comma = (VirtualKey)0xBC;
    private const VirtualKey Period = (VirtualKey)0xBE;

    private bool suppressSelection;
    private CancellationTokenSource? thumbnailCancellation;
    private bool thumbnailsRunning;
    private bool syncingTrim;
    private bool trimLoaded;
    private bool revertingClip;
    private bool updatingDuration;
    private ClipRecord? activeTrimClip;
    /// <summary>
    /// Non-nullable, so these start at their type's default value rather than null, unlike
    /// activeTrimClip.
    /// </summary>
    private OutputAspectRatio savedAspect;
    private VideoCropPosition savedCrop;
}
