namespace VelteDor.Client.UI.Tutorial
{
    /// <summary>
    /// Where the tutorial video panel is placed on screen.
    /// </summary>
    public enum TutorialVideoLayout
    {
        /// <summary>Lower center for objective lines.</summary>
        Centered,
        /// <summary>Narrow panel at the top of the screen (demos like toolbox UI).</summary>
        TopEdge
    }

    /// <summary>
    /// None means the step plays no video.
    /// </summary>
    public enum TutorialVideoTrigger
    {
        None,
        OnStepStart,
        /// <summary>All players start this step at spawn (not when they complete the previous step).</summary>
        OnPlayerSpawn
    }
}
