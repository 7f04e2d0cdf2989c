/*
 * Stores per-account tutorial step completion as PlayerPrefs integer flags, where 1 means done and
 * a missing key reads as not done. Each mutating method writes, saves, then raises Changed so
 * listeners can re-read the state.
 */
using UnityEngine;

namespace VelteDor.Client.UI.Tutorial
{
    public static class TutorialProgress
    {
        private const string KeyPrefix = "ogna_tutorial_done_";

        public static event System.Action Changed;

        public static string ResolveAccountKey() => ToolboxLayoutStorage.ResolveAccountKey();

        /// <summary>
        /// The enum's name is appended, so account abc and a step named Welcome give
        /// ogna_tutorial_done_abc_Welcome.
        /// </summary>
        private static string StepKey(TutorialStepId step, string accountId) =>
            KeyPrefix + accountId + "_" + step;

        public static bool IsStepComplete(TutorialStepId step, string accountId = null)
        {
            // A null account falls back to the resolved account key, so callers may omit it.
            accountId ??= ResolveAccountKey();
            return PlayerPrefs.GetInt(StepKey(step, accountId), 0) == 1;
        }

        public static void MarkStepComplete(TutorialStepId step, string accountId = null)
        {
            accountId ??= ResolveAccountKey();
            PlayerPrefs.SetInt(StepKey(step, accountId), 1);
            PlayerPrefs.Save();
            Changed?.Invoke();
        }

        public static void MarkAllStepsComplete(string accountId = null)
        {
            accountId ??= ResolveAccountKey();
            // Only the catalog's ordered steps are marked, while ClearAll deletes the keys for
            // every enum value.
            foreach (var step in TutorialCatalog.GetOrderedSteps())
                PlayerPrefs.SetInt(StepKey(step, accountId), 1);
            PlayerPrefs.Save();
            Changed?.Invoke();
        }

        public static void ClearAll(string accountId = null)
        {
            accountId ??= ResolveAccountKey();
            foreach (TutorialStepId step in System.Enum.GetValues(typeof(TutorialStepId)))
                PlayerPrefs.DeleteKey(StepKey(step, accountId));
            PlayerPrefs.Save();
            Changed?.Invoke();
        }
    }
}
