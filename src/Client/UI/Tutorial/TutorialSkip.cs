/*
 * Ends the tutorial at once, then refreshes the toolbox skip button to match.
 */
namespace VelteDor.Client.UI.Tutorial
{
    public static class TutorialSkip
    {
        public static void FinishTutorial()
        {
            TutorialManager.EnsureExists();
            TutorialManager.FinishAllStepsAndStop();
            ToolboxMenuUI.RefreshSkipTutorialButton();
        }
    }
}
