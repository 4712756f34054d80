/*
 * Declares the shared enums and service interfaces that other parts of the program code against:
 * display and capture settings, clip library filters and sorts, media styling choices, OBS setup
 * and replay states, onboarding steps, telemetry, admin work and updates. No behaviour lives here;
 * each type is either a fixed set of values or a contract. Most interface methods are
 * asynchronous, take an owner string and a CancellationToken, and return types from
 * EvriTor.Contracts.
 */
namespace EvriTor.Core
{
    /// <summary>
    /// System has the value 0, so an unset AppTheme field or default(AppTheme) reads as System.
    /// </summary>
    public enum AppTheme
    {
        System = 0,
        Light = 1,
        Dark = 2
    }

    /// <summary>
    /// Obs is 0 and is therefore the value of default(CaptureAppKind).
    /// </summary>
    public enum CaptureAppKind
    {
        Obs = 0,
        Streamlabs = 1
    }

    public enum StreamlabsOutputOrientation
    {
        Horizontal = 0,
        Vertical = 1
    }
}

namespace EvriTor.Core.Accounts
{
    /// <summary>
    /// Ratings are addressed by owner and clip id, and feedback by owner and submission id. Both
    /// the put and the delete feedback calls return a FeedbackReceipt.
    /// </summary>
    public interface IAccountRecordsClient
    {
        Task<global::EvriTor.Contracts.ClipRating> GetRatingAsync(string owner, string clipId, System.Threading.CancellationToken token);
        /// <summary>
        /// Sends a RatingMutation rather than a whole rating and gets back a ClipRating.
        /// </summary>
        Task<global::EvriTor.Contracts.ClipRating> PutRatingAsync(string owner, string clipId, global::EvriTor.Contracts.RatingMutation mutation, System.Threading.CancellationToken token);
        Task<global::EvriTor.Contracts.FeedbackReceipt> PutFeedbackAsync(string owner, string submissionId, global::EvriTor.Contracts.SubmitFeedback report, System.Threading.CancellationToken token);
        Task<global::EvriTor.Contracts.FeedbackReceipt> DeleteFeedbackAsync(string owner, string submissionId, System.Threading.CancellationToken token);
    }
    /// <summary>
    /// Holds one AccountSession behind read, write and clear calls. None of them take a
    /// CancellationToken, so callers cannot cancel them.
    /// </summary>
    public interface IAccountSessionStore
    {
        Task<global::EvriTor.Core.Accounts.AccountSession> ReadAsync();
        Task WriteAsync(global::EvriTor.Core.Accounts.AccountSession session);
        Task ClearAsync();
    }
}

namespace EvriTor.Core.Admin
{
    public interface IAdminService
    {
        /// <summary>
        /// Returns a plain Task, so the access check yields no value to the caller.
        /// </summary>
        Task CheckAccessAsync(string owner, CancellationToken token = default);
        Task<global::EvriTor.Core.Admin.AdminReport> GetReportAsync(string owner, string range, CancellationToken token = default);
    }
}

namespace EvriTor.Core.AdminInbox
{
    public interface IAdminReportingClient
    {
        Task<global::EvriTor.Contracts.AdminNotificationSnapshot> Notifications(string owner, CancellationToken token);
        /// <summary>
        /// Takes a point in time rather than a list of notification ids.
        /// </summary>
        Task MarkRead(string owner, DateTimeOffset through, CancellationToken token);
        Task<global::EvriTor.Contracts.EditorFunnelReport> Funnel(string owner, CancellationToken token);
        /// <summary>
        /// The only member here that takes no owner.
        /// </summary>
        Task<bool> Healthy(CancellationToken token);
    }
    public interface IAppIssueClient
    {
        /// <summary>
        /// The caller supplies the issue id along with the owner.
        /// </summary>
        Task<global::EvriTor.Contracts.AppIssueReceipt> SubmitAsync(string owner, string id, global::EvriTor.Contracts.SubmitAppIssue issue, CancellationToken token = default);
    }
}

namespace EvriTor.Core.AdminRunner
{
    /// <summary>
    /// RunAsync needs a WorkerExport, the type IWorkerSource.ExportAsync returns, and a
    /// WorkerLease, the type IWorkerQueue.ClaimAsync returns, so both calls come before a run.
    /// </summary>
    public interface IWorkerAgent
    {
        Task<global::EvriTor.Contracts.WorkResult> RunAsync(global::EvriTor.Core.AdminRunner.WorkerExport export, global::EvriTor.Contracts.WorkerLease lease, CancellationToken token);
        Task<bool> StopAsync(CancellationToken token);
    }
    public interface IWorkerQueue
    {
        /// <summary>
        /// Takes an array of repository names and returns a WorkerLease.
        /// </summary>
        Task<global::EvriTor.Contracts.WorkerLease> ClaimAsync(string[] repositories, CancellationToken token);
        Task<global::EvriTor.Contracts.WorkerHeartbeatResult> HeartbeatAsync(global::EvriTor.Contracts.WorkerHeartbeat request, CancellationToken token);
        Task FinishAsync(global::EvriTor.Contracts.FinishWorkerJob request, CancellationToken token);
    }
    public interface IWorkerSource
    {
        Task<global::EvriTor.Core.AdminRunner.WorkerExport> ExportAsync(global::EvriTor.Contracts.WorkSnapshot snapshot, CancellationToken token);
    }
}

namespace EvriTor.Core.AdminWork
{
    public interface IAdminWorkService
    {
        Task<global::EvriTor.Contracts.AdminCapabilities> CapabilitiesAsync(string owner, CancellationToken token = default);
        /// <summary>
        /// All filters are passed as strings, and the cursor selects a page. If omitted, source is
        /// "all" and appVersion is an empty string.
        /// </summary>
        Task<global::EvriTor.Contracts.AdminTicketPage> TicketsAsync(string owner, string query, string category, string status, string cursor, string source = "all", string appVersion = "", CancellationToken token = default);
        Task<global::EvriTor.Contracts.AdminTicket> TicketAsync(string owner, string id, CancellationToken token = default);
        Task<global::EvriTor.Contracts.AdminTicket> CreateTicketAsync(string owner, global::EvriTor.Contracts.CreateAdminTicket request, CancellationToken token = default);
        Task<global::EvriTor.Contracts.AdminTicket> UpdateTicketAsync(string owner, string id, global::EvriTor.Contracts.UpdateAdminTicket request, CancellationToken token = default);
        Task<global::EvriTor.Contracts.AdminTicket> AddNoteAsync(string owner, string id, global::EvriTor.Contracts.AddAdminNote request, CancellationToken token = default);
        Task<global::EvriTor.Contracts.AdminWorkPage> WorkAsync(string owner, string ticketId, string cursor, CancellationToken token = default);
        Task<global::EvriTor.Contracts.AdminWorkJob> JobAsync(string owner, string id, CancellationToken token = default);
        Task<global::EvriTor.Contracts.AdminWorkJob> SendAsync(string owner, global::EvriTor.Contracts.SubmitWork request, CancellationToken token = default);
        Task<global::EvriTor.Contracts.AdminWorkJob> CancelAsync(string owner, string id, global::EvriTor.Contracts.CancelAdminWork request, CancellationToken token = default);
        Task<global::EvriTor.Contracts.AdminWorkJob> ReviewAsync(string owner, string id, global::EvriTor.Contracts.ReviewAdminWork request, CancellationToken token = default);
        Task<global::EvriTor.Contracts.AdminWorkerDevice[]> DevicesAsync(string owner, CancellationToken token = default);
        Task<global::EvriTor.Contracts.WorkerPairingOffer> PairingAsync(string owner, CancellationToken token = default);
        /// <summary>
        /// Returns no value, unlike the other admin work calls.
        /// </summary>
        Task RevokeAsync(string owner, string id, CancellationToken token = default);
    }
}

namespace EvriTor.Core.Clips
{
    /// <summary>
    /// All is 0 and is the value of default(ClipFilter).
    /// </summary>
    public enum ClipFilter
    {
        All = 0,
        Unreviewed = 1,
        Keep = 2,
        Cut = 3,
        Rated = 4,
        Missing = 5
    }

    /// <summary>
    /// Newest is 0, so default(ClipSort) sorts newest first.
    /// </summary>
    public enum ClipSort
    {
        Newest = 0,
        Oldest = 1,
        HighestRated = 2,
        Longest = 3,
        Shortest = 4,
        Name = 5
    }

    public interface IClipValidator
    {
        /// <summary>
        /// Takes a file path and produces a double.
        /// </summary>
        Task<double> ValidateAsync(string path, CancellationToken cancellationToken);
    }

    public enum ReplayLengthSyncResult
    {
        Applied = 0,
        OutputsActive = 1,
        Unavailable = 2
    }

    /// <summary>
    /// Offline is 0 and is the default; Unknown has the highest value, 5.
    /// </summary>
    public enum ReplayState
    {
        Offline = 0,
        Starting = 1,
        Running = 2,
        Saving = 3,
        Stopping = 4,
        Unknown = 5
    }
}

namespace EvriTor.Core.Highlights
{
    public interface IHostedAnalysisClient
    {
        Task<global::EvriTor.Contracts.Allowance> GetAllowanceAsync(string owner, CancellationToken token);
        /// <summary>
        /// SubmitAsync returns the same AnalysisStatus type as GetAsync, which fetches a status
        /// again by owner and id.
        /// </summary>
        Task<global::EvriTor.Contracts.AnalysisStatus> SubmitAsync(string owner, global::EvriTor.Core.Highlights.AnalysisRequest request, CancellationToken token);
        Task<global::EvriTor.Contracts.AnalysisStatus> GetAsync(string owner, string id, CancellationToken token);
    }
}

namespace EvriTor.Core.Media
{
    public enum CaptionStyle
    {
        Classic = 0,
        Bold = 1,
        WordPop = 2,
        Karaoke = 3
    }

    public enum LookFilter
    {
        None = 0,
        Vivid = 1,
        Cinematic = 2,
        Warm = 3,
        Cool = 4,
        Mono = 5,
        Faded = 6,
        Punchy = 7
    }

    /// <summary>
    /// Original is 0 and is the value of default(OutputAspectRatio).
    /// </summary>
    public enum OutputAspectRatio
    {
        Original = 0,
        Portrait = 1,
        Square = 2,
        Landscape = 3
    }

    /// <summary>
    /// White is 0, so default(TextColor) is White.
    /// </summary>
    public enum TextColor
    {
        White = 0,
        Yellow = 1,
        Red = 2,
        Orange = 3,
        Green = 4,
        Cyan = 5,
        Pink = 6,
        Black = 7
    }

    public enum TextMotion
    {
        None = 0,
        Fade = 1,
        Pop = 2,
        Rise = 3
    }

    public enum TextStyle
    {
        Bold = 0,
        Boxed = 1,
        Highlight = 2,
        Neon = 3,
        Clean = 4
    }
}

namespace EvriTor.Core.Obs
{
    /// <summary>
    /// Extends IAsyncDisposable, so the connection is released through DisposeAsync, for example
    /// with await using.
    /// </summary>
    public interface IObsConnection : IAsyncDisposable
    {
        bool IsConnected { get; }
        /// <summary>
        /// Takes a request name and optional data, and returns the reply as a JsonElement.
        /// </summary>
        Task<System.Text.Json.JsonElement> RequestAsync(string request, object? data = null, CancellationToken cancellationToken = default);
        /// <summary>
        /// The result is a nullable string, so callers have to handle null.
        /// </summary>
        Task<string?> SaveReplayAsync(CancellationToken cancellationToken = default);
    }
    public enum ObsAudioState
    {
        Unknown = 0,
        Missing = 1,
        Configured = 2
    }

    public enum ObsPreparation
    {
        Ready = 0,
        RestartRequired = 1,
        OutputsActive = 2,
        ManualRequired = 3
    }

    /// <summary>
    /// Idle is 0 and the default. Failed is 8, after Ready.
    /// </summary>
    public enum ObsSetupPhase
    {
        Idle = 0,
        Opening = 1,
        Connecting = 2,
        FirstRun = 3,
        WaitingForClose = 4,
        WaitingForOutputs = 5,
        Closing = 6,
        Ready = 7,
        Failed = 8
    }
}

namespace EvriTor.Core.Onboarding
{
    /// <summary>
    /// Pending is 0, so default(TutorialStatus) is Pending.
    /// </summary>
    public enum TutorialStatus
    {
        Pending = 0,
        Offered = 1,
        Completed = 2,
        Skipped = 3,
        ExistingUser = 4
    }

    /// <summary>
    /// The steps are numbered 0 to 5, from ChooseWorkflow to Feedback.
    /// </summary>
    public enum TutorialStep
    {
        ChooseWorkflow = 0,
        ConnectCapture = 1,
        CheckAudio = 2,
        SaveMoment = 3,
        UseRecording = 4,
        Feedback = 5
    }

    public enum TutorialWorkflow
    {
        LiveCapture = 0,
        Recording = 1
    }
}

namespace EvriTor.Core.Telemetry
{
    public enum EditorSurface
    {
        Library = 0,
        Recording = 1
    }

    public interface ITelemetryIdentitySource
    {
        /// <summary>
        /// A synchronous property, so reading the identity involves no await.
        /// </summary>
        global::EvriTor.Core.Telemetry.TelemetryIdentity Current { get; }
    }

    public interface ITelemetryTransport
    {
        /// <summary>
        /// Each event is sent on its own, and the call returns a TelemetryDelivery.
        /// </summary>
        Task<global::EvriTor.Core.Telemetry.TelemetryDelivery> SendAsync(global::EvriTor.Core.Telemetry.TelemetryEvent item, CancellationToken cancellationToken);
    }
    public enum ObsSetupOutcome
    {
        Success = 0,
        Failed = 1,
        Cancelled = 2
    }

    public enum ProInterestState
    {
        Unavailable = 0,
        Pending = 1,
        Delivered = 2
    }

}

namespace EvriTor.Core.Updates
{
    /// <summary>
    /// FindLatestAsync returns a string, and DownloadAsync reports progress as an int through the
    /// given callback. ApplyAndRestart and ApplyOnExit are synchronous and return nothing.
    /// </summary>
    public interface IUpdateSource
    {
        Task<string> FindLatestAsync(CancellationToken token);
        Task DownloadAsync(Action<int> progress, CancellationToken token);
        void ApplyAndRestart();
        void ApplyOnExit();
    }
}
