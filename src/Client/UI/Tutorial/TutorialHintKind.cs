/*
 * Kinds of tutorial hint, either spotlighting an area or flashing an icon, object or button; None
 * is first and so the default.
 */
namespace VelteDor.Client.UI.Tutorial
{
    public enum TutorialHintKind
    {
        None,
        SpotlightToolboxClosed,
        FlashRadarIcon,
        FlashTutorialAsteroid,
        FlashMiningLaser,
        SpotlightRadarApproach,
        FlashMenuIcon,
        FlashLocationBook,
        FlashPlatformLink,
        FlashStoreService,
        FlashStoreSellTab,
        FlashPracticeTargetLink,
        FlashPracticeTargetRadar,
        FlashPracticeTargetBlaster
    }
}
