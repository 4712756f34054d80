/*
 * Walks one TutorialSession through both workflows. It shows that each step advances only when its
 * own readiness flags or noted actions are present, and that actions noted outside an active
 * tutorial do not count. It also covers what a capture app change resets, when the workflow can
 * change, the end of the session, and how Begin resets state.
 */
using EvriTor.Core.Onboarding;

namespace EvriTor.Tests.Services;

public sealed class TutorialSessionTests
{
    /// <summary>
    /// Three readiness snapshots, each built from a different positional flag.
    /// </summary>
    static readonly TutorialReadiness Connected = new(true, false, false), AudioReady = new(true, true, false), FeedbackShown = new(false, false, true);

    [Fact]
    public void EachStepWaitsForItsOwnActionInTheChosenWorkflowOrder()
    {
        var tutorial = new TutorialSession();
        // Nothing done outside the tutorial counts toward it.
        tutorial.NoteClipSaved();
        tutorial.Begin();
        // The first step waits for a workflow choice, so ready audio does not advance it.
        Assert.False(tutorial.Continue(AudioReady));
        tutorial.ChooseWorkflow(TutorialWorkflow.LiveCapture);
        // Live capture has five steps, and connecting is step 2.
        Assert.Equal((TutorialStep.ConnectCapture, 2, 5), (tutorial.Step, tutorial.StepNumber, tutorial.StepCount));
        Assert.False(tutorial.Continue(FeedbackShown));
        Assert.True(tutorial.Continue(Connected));
        // The audio step needs the check opened as well as audio ready.
        Assert.False(tutorial.CanContinue(AudioReady));
        tutorial.NoteAudioOpened();
        // Once the check has been opened, the audio step still needs audio ready; a connection
        // alone is not enough.
        Assert.False(tutorial.CanContinue(Connected));
        Assert.True(tutorial.Continue(AudioReady));
        Assert.False(tutorial.CanContinue(AudioReady));
        tutorial.NoteClipSaved();
        // After the clip is saved, the step continues with no readiness flags at all.
        Assert.True(tutorial.CanContinue(default));
        // Another capture app sends the user back to connect and undoes the audio check and the clip.
        tutorial.NoteCaptureAppChanged();
        Assert.Equal((TutorialStep.ConnectCapture, false, false), (tutorial.Step, tutorial.AudioOpened, tutorial.ClipSaved));
        tutorial.Back();
        tutorial.ChooseWorkflow(TutorialWorkflow.Recording);
        // The recording workflow has three steps, and importing is step 2.
        Assert.Equal((TutorialStep.UseRecording, 2, 3), (tutorial.Step, tutorial.StepNumber, tutorial.StepCount));
        // The workflow only changes on the first step.
        tutorial.ChooseWorkflow(TutorialWorkflow.LiveCapture);
        tutorial.NoteCaptureAppChanged();
        // Because the workflow is fixed after the first step, a capture app change does not send a
        // recording tutorial back to connect.
        Assert.Equal(TutorialStep.UseRecording, tutorial.Step);
        Assert.False(tutorial.Continue(AudioReady));
        tutorial.NoteRecordingImported();
        // Once the import is noted, no readiness flags are needed.
        Assert.True(tutorial.Continue(default));
        Assert.Equal((TutorialStep.Feedback, 3), (tutorial.Step, tutorial.StepNumber));
        Assert.True(tutorial.Continue(FeedbackShown));
        Assert.False(tutorial.IsActive);
        // A finished session is inactive and ignores Continue.
        Assert.False(tutorial.Continue(FeedbackShown));

        tutorial.Begin();
        // Begin starts over on the first step with live capture as the workflow and clears the
        // noted import.
        Assert.Equal((TutorialWorkflow.LiveCapture, TutorialStep.ChooseWorkflow, false), (tutorial.Workflow, tutorial.Step, tutorial.RecordingImported));
    }
}
