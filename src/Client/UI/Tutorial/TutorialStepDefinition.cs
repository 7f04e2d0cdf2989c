/*
 * Immutable description of one tutorial step: which step it is, the video resource to play, the
 * hint to show, what triggers the video and how completion is judged, with every field set once in
 * the constructor.
 */
namespace VelteDor.Client.UI.Tutorial
{
    public readonly struct TutorialStepDefinition
    {
        public readonly TutorialStepId StepId;
        public readonly string VideoResourcePath;
        public readonly TutorialHintKind Hint;
        public readonly TutorialVideoTrigger VideoTrigger;
        public readonly TutorialCompletionKind Completion;

        public TutorialStepDefinition(
            TutorialStepId stepId,
            string videoResourcePath,
            TutorialHintKind hint,
            TutorialVideoTrigger videoTrigger,
            TutorialCompletionKind completion)
        {
            StepId = stepId;
            VideoResourcePath = videoResourcePath;
            Hint = hint;
            VideoTrigger = videoTrigger;
            Completion = completion;
        }
    }
}
