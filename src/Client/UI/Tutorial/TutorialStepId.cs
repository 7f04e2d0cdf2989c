/*
 * Pairs tutorial step ids with the kinds of player action that complete them. The two enums share
 * most names but not their order, so a numeric cast pairs the wrong names: value 7 is MenuTapped
 * as a step but TutorialStonesCollected as a completion.
 */
namespace VelteDor.Client.UI.Tutorial
{
    public enum TutorialStepId
    {
        ShipMovement,
        ThrusterCruise,
        ToolboxOpen,
        RadarTapped,
        AsteroidSelected,
        MiningLaserClicked,
        RadarApproachClicked,
        MenuTapped,
        LocationBookOpened,
        PlatformLinkClicked,
        StoreServiceClicked,
        StoreSellTabClicked,
        PracticeTargetLinkClicked,
        TutorialStonesCollected,
        TutorialSellStones,
        PracticeTargetRadarSelected,
        PracticeTargetBlasterClicked,
        PracticeTargetDestroyed,
        TutorialLootBoxRadarSelected,
        TutorialLootBoxApproachClicked,
        TutorialLootBoxOpened,
        TutorialLootBoxLootClicked
    }

    /// <summary>
    /// Has 22 members, the same count as the step ids; only the first three names differ from their
    /// steps.
    /// </summary>
    public enum TutorialCompletionKind
    {
        AllMovementKeysUsed,
        ThrustIncreased,
        ToolboxOpened,
        RadarTapped,
        AsteroidSelected,
        MiningLaserClicked,
        RadarApproachClicked,
        TutorialStonesCollected,
        MenuTapped,
        LocationBookOpened,
        PlatformLinkClicked,
        StoreServiceClicked,
        StoreSellTabClicked,
        TutorialSellStones,
        PracticeTargetLinkClicked,
        PracticeTargetRadarSelected,
        PracticeTargetBlasterClicked,
        PracticeTargetDestroyed,
        TutorialLootBoxRadarSelected,
        TutorialLootBoxApproachClicked,
        TutorialLootBoxOpened,
        TutorialLootBoxLootClicked
    }
}
