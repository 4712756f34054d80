/*
 * Tracks a guided tutorial as a cursor over one of two fixed step sequences, picked by the
 * workflow chosen on the first step. Begin resets everything, ChooseWorkflow leaves the shared
 * first step, and Continue advances only when CanContinue's rule for the current step holds. Those
 * rules combine a readiness snapshot from the caller with flags set through the Note methods.
 * Continuing from the last step ends the session, and NoteCaptureAppChanged clears the
 * live-capture progress and rewinds to ConnectCapture.
 */
namespace EvriTor.Core.Onboarding;

public readonly record struct TutorialReadiness(bool Connected, bool RecordingAudioReady, bool FeedbackVisible);

public sealed class TutorialSession
{
    private static readonly TutorialStep[] LiveSteps =
    [
        TutorialStep.ChooseWorkflow,
        TutorialStep.ConnectCapture,
        TutorialStep.CheckAudio,
        TutorialStep.SaveMoment,
        TutorialStep.Feedback
    ];

    private static readonly TutorialStep[] RecordingSteps =
    [
        TutorialStep.ChooseWorkflow,
        TutorialStep.UseRecording,
        TutorialStep.Feedback
    ];

    /// <summary>
    /// Both sequences start with ChooseWorkflow, so switching Workflow while on that step keeps
    /// Step inside the chosen array.
    /// </summary>
    private TutorialStep[] Steps => Workflow == TutorialWorkflow.Recording ? RecordingSteps : LiveSteps;
    private bool audioOpened;
    private bool clipSaved;
    private bool recordingImported;

    public bool IsActive { get; private set; }
    public TutorialStep Step { get; private set; }
    public TutorialWorkflow Workflow { get; private set; } = TutorialWorkflow.LiveCapture;
    /// <summary>
    /// One-based position, e.g. UseRecording sits at index 1 of the recording steps, so this reads
    /// 2 of 3.
    /// </summary>
    public int StepNumber => Array.IndexOf(Steps, Step) + 1;
    public int StepCount => Steps.Length;
    public bool AudioOpened => audioOpened;
    public bool ClipSaved => clipSaved;
    public bool RecordingImported => recordingImported;

    public void Begin()
    {
        Workflow = TutorialWorkflow.LiveCapture;
        Step = TutorialStep.ChooseWorkflow;
        // Flags from an earlier run are cleared so a clip saved before Begin cannot unlock
        // SaveMoment.
        audioOpened = clipSaved = recordingImported = false;
        IsActive = true;
    }

    public void ChooseWorkflow(TutorialWorkflow workflow)
    {
        // Ignored everywhere but the first step, so the workflow cannot change mid-tutorial
        // without going Back to it.
        if (!IsActive || Step != TutorialStep.ChooseWorkflow) return;
        Workflow = workflow;
        Step = workflow == TutorialWorkflow.Recording
            ? TutorialStep.UseRecording
            : TutorialStep.ConnectCapture;
    }

    /// <summary>
    /// ChooseWorkflow falls to the default arm and yields false, so the first step is left only
    /// through ChooseWorkflow.
    /// </summary>
    public bool CanContinue(TutorialReadiness ready) => IsActive && Step switch
    {
        TutorialStep.ConnectCapture => ready.Connected,
        TutorialStep.CheckAudio => ready.Connected && ready.RecordingAudioReady && audioOpened,
        TutorialStep.SaveMoment => clipSaved,
        TutorialStep.UseRecording => recordingImported,
        TutorialStep.Feedback => ready.FeedbackVisible,
        _ => false
    };

    public bool Continue(TutorialReadiness ready)
    {
        if (!CanContinue(ready)) return false;
        var index = Array.IndexOf(Steps, Step);
        // Continuing from Feedback, the last step in both sequences, ends the session instead of
        // moving.
        if (index == Steps.Length - 1) IsActive = false;
        else Step = Steps[index + 1];
        return true;
    }

    public void Back()
    {
        if (!IsActive) return;
        var index = Array.IndexOf(Steps, Step);
        // At the first step Back does nothing, and it keeps the flags, so returning forward needs
        // no repeated actions.
        if (index > 0) Step = Steps[index - 1];
    }

    public void NoteAudioOpened()
    {
        if (IsActive) audioOpened = true;
    }

    public void NoteClipSaved()
    {
        if (IsActive) clipSaved = true;
    }

    public void NoteRecordingImported()
    {
        if (IsActive) recordingImported = true;
    }

    public void NoteCaptureAppChanged()
    {
        // Flags clear even when no session is active, since a clip or audio check from the old
        // capture app no longer counts.
        audioOpened = clipSaved = false;
        if (IsActive && Workflow == TutorialWorkflow.LiveCapture &&
            Step is TutorialStep.CheckAudio or TutorialStep.SaveMoment)
            Step = TutorialStep.ConnectCapture;
    }

    public void Stop() => IsActive = false;
}
