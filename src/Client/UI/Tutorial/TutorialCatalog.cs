/*
 * Defines the fixed order of tutorial steps and, for each step, a display name and a definition
 * holding a string, a hint kind, a video trigger and a completion kind. Progress queries walk the
 * ordered array and ask TutorialProgress whether each step is complete for an account, so array
 * order decides which step counts as current. The session helpers build on those queries. One
 * turns the Play Tutorial setting on for accounts that still need the tutorial. Another seeds the
 * cruise speed setting from the ship's max speed and then pushes it to the thrust HUD.
 */
using System.Collections.Generic;

namespace VelteDor.Client.UI.Tutorial
{
    public static class TutorialCatalog
    {
        /// <summary>
        /// Order in which steps are taken. GetFirstIncompleteStep returns the earliest incomplete
        /// entry, so moving an entry changes which step a player sees next even if their stored
        /// progress is unchanged. A step id left out of this array is never reported as incomplete
        /// and never blocks AreAllStepsComplete, even if it has a definition and a display name.
        /// </summary>
        private static readonly TutorialStepId[] OrderedSteps =
        {
            TutorialStepId.ShipMovement,
            TutorialStepId.ThrusterCruise,
            TutorialStepId.ToolboxOpen,
            TutorialStepId.RadarTapped,
            TutorialStepId.AsteroidSelected,
            TutorialStepId.MiningLaserClicked,
            TutorialStepId.RadarApproachClicked,
            TutorialStepId.TutorialStonesCollected,
            TutorialStepId.MenuTapped,
            TutorialStepId.LocationBookOpened,
            TutorialStepId.PlatformLinkClicked,
            TutorialStepId.StoreServiceClicked,
            TutorialStepId.StoreSellTabClicked,
            TutorialStepId.TutorialSellStones,
            TutorialStepId.PracticeTargetLinkClicked,
            TutorialStepId.PracticeTargetRadarSelected,
            TutorialStepId.PracticeTargetBlasterClicked,
            TutorialStepId.PracticeTargetDestroyed,
            TutorialStepId.TutorialLootBoxRadarSelected,
            TutorialStepId.TutorialLootBoxApproachClicked,
            TutorialStepId.TutorialLootBoxOpened,
            TutorialStepId.TutorialLootBoxLootClicked
        };

        /// <summary>
        /// Each definition repeats its own step id as the first argument, and GetDefinition maps
        /// ids to these fields by hand. Adding a step therefore needs an entry in OrderedSteps, a
        /// field here and a case in both switches below. This step is the only one whose video
        /// trigger is OnPlayerSpawn.
        /// </summary>
        private static readonly TutorialStepDefinition ShipMovement = new TutorialStepDefinition(
            TutorialStepId.ShipMovement,
            "tutorial/movement_demo",
            TutorialHintKind.None,
            TutorialVideoTrigger.OnPlayerSpawn,
            TutorialCompletionKind.AllMovementKeysUsed);

        /// <summary>
        /// This step uses OnStepStart as its video trigger. It and the first step are the only
        /// definitions whose video trigger is not None.
        /// </summary>
        private static readonly TutorialStepDefinition ThrusterCruise = new TutorialStepDefinition(
            TutorialStepId.ThrusterCruise,
            "tutorial/thruster_cruise_demo",
            TutorialHintKind.None,
            TutorialVideoTrigger.OnStepStart,
            TutorialCompletionKind.ThrustIncreased);

        /// <summary>
        /// From here on most steps pass an empty string and use a hint kind instead. The later
        /// exceptions with a non-empty string are TutorialSellStones and PracticeTargetDestroyed,
        /// which pair that string with no hint and no video trigger.
        /// </summary>
        private static readonly TutorialStepDefinition ToolboxOpen = new TutorialStepDefinition(
            TutorialStepId.ToolboxOpen,
            string.Empty,
            TutorialHintKind.SpotlightToolboxClosed,
            TutorialVideoTrigger.None,
            TutorialCompletionKind.ToolboxOpened);

        private static readonly TutorialStepDefinition RadarTapped = new TutorialStepDefinition(
            TutorialStepId.RadarTapped,
            string.Empty,
            TutorialHintKind.FlashRadarIcon,
            TutorialVideoTrigger.None,
            TutorialCompletionKind.RadarTapped);

        private static readonly TutorialStepDefinition AsteroidSelected = new TutorialStepDefinition(
            TutorialStepId.AsteroidSelected,
            string.Empty,
            TutorialHintKind.FlashTutorialAsteroid,
            TutorialVideoTrigger.None,
            TutorialCompletionKind.AsteroidSelected);

        private static readonly TutorialStepDefinition MiningLaserClicked = new TutorialStepDefinition(
            TutorialStepId.MiningLaserClicked,
            string.Empty,
            TutorialHintKind.FlashMiningLaser,
            TutorialVideoTrigger.None,
            TutorialCompletionKind.MiningLaserClicked);

        private static readonly TutorialStepDefinition RadarApproachClicked = new TutorialStepDefinition(
            TutorialStepId.RadarApproachClicked,
            string.Empty,
            TutorialHintKind.SpotlightRadarApproach,
            TutorialVideoTrigger.None,
            TutorialCompletionKind.RadarApproachClicked);

        /// <summary>
        /// No hint kind is set for this step. The display name mentions 10 stones, but that count
        /// is not held in this definition, so changing the required number does not happen here.
        /// </summary>
        private static readonly TutorialStepDefinition TutorialStonesCollected = new TutorialStepDefinition(
            TutorialStepId.TutorialStonesCollected,
            string.Empty,
            TutorialHintKind.None,
            TutorialVideoTrigger.None,
            TutorialCompletionKind.TutorialStonesCollected);

        private static readonly TutorialStepDefinition MenuTapped = new TutorialStepDefinition(
            TutorialStepId.MenuTapped,
            string.Empty,
            TutorialHintKind.FlashMenuIcon,
            TutorialVideoTrigger.None,
            TutorialCompletionKind.MenuTapped);

        private static readonly TutorialStepDefinition LocationBookOpened = new TutorialStepDefinition(
            TutorialStepId.LocationBookOpened,
            string.Empty,
            TutorialHintKind.FlashLocationBook,
            TutorialVideoTrigger.None,
            TutorialCompletionKind.LocationBookOpened);

        private static readonly TutorialStepDefinition PlatformLinkClicked = new TutorialStepDefinition(
            TutorialStepId.PlatformLinkClicked,
            string.Empty,
            TutorialHintKind.FlashPlatformLink,
            TutorialVideoTrigger.None,
            TutorialCompletionKind.PlatformLinkClicked);

        private static readonly TutorialStepDefinition StoreServiceClicked = new TutorialStepDefinition(
            TutorialStepId.StoreServiceClicked,
            string.Empty,
            TutorialHintKind.FlashStoreService,
            TutorialVideoTrigger.None,
            TutorialCompletionKind.StoreServiceClicked);

        private static readonly TutorialStepDefinition StoreSellTabClicked = new TutorialStepDefinition(
            TutorialStepId.StoreSellTabClicked,
            string.Empty,
            TutorialHintKind.FlashStoreSellTab,
            TutorialVideoTrigger.None,
            TutorialCompletionKind.StoreSellTabClicked);

        private static readonly TutorialStepDefinition TutorialSellStones = new TutorialStepDefinition(
            TutorialStepId.TutorialSellStones,
            "tutorial/sell_stone",
            TutorialHintKind.None,
            TutorialVideoTrigger.None,
            TutorialCompletionKind.TutorialSellStones);

        private static readonly TutorialStepDefinition PracticeTargetLinkClicked = new TutorialStepDefinition(
            TutorialStepId.PracticeTargetLinkClicked,
            string.Empty,
            TutorialHintKind.FlashPracticeTargetLink,
            TutorialVideoTrigger.None,
            TutorialCompletionKind.PracticeTargetLinkClicked);

        private static readonly TutorialStepDefinition PracticeTargetRadarSelected = new TutorialStepDefinition(
            TutorialStepId.PracticeTargetRadarSelected,
            string.Empty,
            TutorialHintKind.FlashPracticeTargetRadar,
            TutorialVideoTrigger.None,
            TutorialCompletionKind.PracticeTargetRadarSelected);

        private static readonly TutorialStepDefinition PracticeTargetBlasterClicked = new TutorialStepDefinition(
            TutorialStepId.PracticeTargetBlasterClicked,
            string.Empty,
            TutorialHintKind.FlashPracticeTargetBlaster,
            TutorialVideoTrigger.None,
            TutorialCompletionKind.PracticeTargetBlasterClicked);

        private static readonly TutorialStepDefinition PracticeTargetDestroyed = new TutorialStepDefinition(
            TutorialStepId.PracticeTargetDestroyed,
            "tutorial/align_blaster",
            TutorialHintKind.None,
            TutorialVideoTrigger.None,
            TutorialCompletionKind.PracticeTargetDestroyed);

        /// <summary>
        /// The four loot box steps carry no string, no hint and no video trigger, and only their
        /// completion kinds differ.
        /// </summary>
        private static readonly TutorialStepDefinition TutorialLootBoxRadarSelected = new TutorialStepDefinition(
            TutorialStepId.TutorialLootBoxRadarSelected,
            string.Empty,
            TutorialHintKind.None,
            TutorialVideoTrigger.None,
            TutorialCompletionKind.TutorialLootBoxRadarSelected);

        private static readonly TutorialStepDefinition TutorialLootBoxApproachClicked = new TutorialStepDefinition(
            TutorialStepId.TutorialLootBoxApproachClicked,
            string.Empty,
            TutorialHintKind.None,
            TutorialVideoTrigger.None,
            TutorialCompletionKind.TutorialLootBoxApproachClicked);

        private static readonly TutorialStepDefinition TutorialLootBoxOpened = new TutorialStepDefinition(
            TutorialStepId.TutorialLootBoxOpened,
            string.Empty,
            TutorialHintKind.None,
            TutorialVideoTrigger.None,
            TutorialCompletionKind.TutorialLootBoxOpened);

        private static readonly TutorialStepDefinition TutorialLootBoxLootClicked = new TutorialStepDefinition(
            TutorialStepId.TutorialLootBoxLootClicked,
            string.Empty,
            TutorialHintKind.None,
            TutorialVideoTrigger.None,
            TutorialCompletionKind.TutorialLootBoxLootClicked);

        /// <summary>
        /// Returns the ordered array itself behind a read-only interface, without copying it, so
        /// callers see the same 22 entries in catalog order.
        /// </summary>
        public static IReadOnlyList<TutorialStepId> GetOrderedSteps()
        {
            return OrderedSteps;
        }

        /// <summary>
        /// Maps a step to a readable label. Any id without a case falls back to the enum member's
        /// name through ToString, so an unlisted step still gets a label instead of failing.
        /// </summary>
        public static string GetStepDisplayName(TutorialStepId stepId)
        {
            switch (stepId)
            {
                case TutorialStepId.ShipMovement:
                    return "Ship movement";
                case TutorialStepId.ThrusterCruise:
                    return "Thruster cruise";
                case TutorialStepId.ToolboxOpen:
                    return "Open toolbox";
                case TutorialStepId.RadarTapped:
                    return "Open radar";
                case TutorialStepId.AsteroidSelected:
                    return "Select tutorial asteroid";
                case TutorialStepId.MiningLaserClicked:
                    return "Activate mining laser";
                case TutorialStepId.RadarApproachClicked:
                    return "Approach locked target";
                case TutorialStepId.TutorialStonesCollected:
                    return "Collect 10 stones";
                case TutorialStepId.MenuTapped:
                    return "Open menu";
                case TutorialStepId.LocationBookOpened:
                    return "Open location book";
                case TutorialStepId.PlatformLinkClicked:
                    return "Select platform waypoint";
                case TutorialStepId.StoreServiceClicked:
                    return "Open store service";
                case TutorialStepId.StoreSellTabClicked:
                    return "Open sell tab";
                case TutorialStepId.TutorialSellStones:
                    return "Sell tutorial stones";
                case TutorialStepId.PracticeTargetLinkClicked:
                    return "Fly to practice target";
                case TutorialStepId.PracticeTargetRadarSelected:
                    return "Select practice target on radar";
                case TutorialStepId.PracticeTargetBlasterClicked:
                    return "Activate blaster";
                case TutorialStepId.PracticeTargetDestroyed:
                    return "Destroy practice target";
                case TutorialStepId.TutorialLootBoxRadarSelected:
                    return "Select loot box on radar";
                case TutorialStepId.TutorialLootBoxApproachClicked:
                    return "Approach loot box";
                case TutorialStepId.TutorialLootBoxOpened:
                    return "Open loot box";
                case TutorialStepId.TutorialLootBoxLootClicked:
                    return "Loot items";
                default:
                    return stepId.ToString();
            }
        }

        /// <summary>
        /// Returns the shared definition instance for a step, or null for any id without a case, so
        /// callers must handle a null result.
        /// </summary>
        public static TutorialStepDefinition? GetDefinition(TutorialStepId stepId)
        {
            switch (stepId)
            {
                case TutorialStepId.ShipMovement:
                    return ShipMovement;
                case TutorialStepId.ThrusterCruise:
                    return ThrusterCruise;
                case TutorialStepId.ToolboxOpen:
                    return ToolboxOpen;
                case TutorialStepId.RadarTapped:
                    return RadarTapped;
                case TutorialStepId.AsteroidSelected:
                    return AsteroidSelected;
                case TutorialStepId.MiningLaserClicked:
                    return MiningLaserClicked;
                case TutorialStepId.RadarApproachClicked:
                    return RadarApproachClicked;
                case TutorialStepId.TutorialStonesCollected:
                    return TutorialStonesCollected;
                case TutorialStepId.MenuTapped:
                    return MenuTapped;
                case TutorialStepId.LocationBookOpened:
                    return LocationBookOpened;
                case TutorialStepId.PlatformLinkClicked:
                    return PlatformLinkClicked;
                case TutorialStepId.StoreServiceClicked:
                    return StoreServiceClicked;
                case TutorialStepId.StoreSellTabClicked:
                    return StoreSellTabClicked;
                case TutorialStepId.TutorialSellStones:
                    return TutorialSellStones;
                case TutorialStepId.PracticeTargetLinkClicked:
                    return PracticeTargetLinkClicked;
                case TutorialStepId.PracticeTargetRadarSelected:
                    return PracticeTargetRadarSelected;
                case TutorialStepId.PracticeTargetBlasterClicked:
                    return PracticeTargetBlasterClicked;
                case TutorialStepId.PracticeTargetDestroyed:
                    return PracticeTargetDestroyed;
                case TutorialStepId.TutorialLootBoxRadarSelected:
                    return TutorialLootBoxRadarSelected;
                case TutorialStepId.TutorialLootBoxApproachClicked:
                    return TutorialLootBoxApproachClicked;
                case TutorialStepId.TutorialLootBoxOpened:
                    return TutorialLootBoxOpened;
                case TutorialStepId.TutorialLootBoxLootClicked:
                    return TutorialLootBoxLootClicked;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Returns null in two distinct cases: when the Play Tutorial setting is off, whatever the
        /// progress, and when every ordered step is complete. Otherwise it returns the earliest
        /// incomplete step in array order. For example, with ShipMovement and ThrusterCruise
        /// complete and ToolboxOpen not, it returns ToolboxOpen even if later steps are already
        /// complete.
        /// </summary>
        public static TutorialStepId? GetFirstIncompleteStep(string accountId)
        {
            if (!GameSettings.PlayTutorialEnabled)
            {
                return null;
            }

            for (var i = 0; i < OrderedSteps.Length; i++)
            {
                var stepId = OrderedSteps[i];
                if (!TutorialProgress.IsStepComplete(stepId, accountId))
                {
                    return stepId;
                }
            }

            return null;
        }

        /// <summary>
        /// Unlike GetFirstIncompleteStep, this ignores the Play Tutorial setting and checks only
        /// stored progress, stopping at the first incomplete step. It returns true only when all 22
        /// ordered steps report complete.
        /// </summary>
        public static bool AreAllStepsComplete(string accountId)
        {
            for (var i = 0; i < OrderedSteps.Length; i++)
            {
                if (!TutorialProgress.IsStepComplete(OrderedSteps[i], accountId))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Passes accountId through unchanged, including null when called with no argument, and
        /// does not resolve an account key the way ApplyNewPlayerSessionDefaults does.
        /// </summary>
        public static bool RequiresTutorial(string accountId = null)
        {
            return !AreAllStepsComplete(accountId);
        }

        /// <summary>
        /// Enables Play Tutorial for players who have not completed the tutorial.
        /// </summary>
        public static void ApplyNewPlayerSessionDefaults(string accountId = null)
        {
            // A null account is replaced by TutorialProgress.ResolveAccountKey before progress is
            // checked, so callers may omit it.
            if (accountId == null)
            {
                accountId = TutorialProgress.ResolveAccountKey();
            }

            // This method only ever turns the setting on. For an account that has finished the
            // tutorial it returns early and leaves the setting as it was, rather than turning it
            // off.
            if (!RequiresTutorial(accountId))
            {
                return;
            }

            GameSettings.SetPlayTutorialEnabled(true);
        }

        /// <summary>
        /// While the tutorial is incomplete: sets the cruise speed from the ship's max speed unless the user already adjusted it.
        /// </summary>
        public static void ApplyTutorialCruiseSpeedIfUnset(float maxSpeedMps)
        {
            // Calls RequiresTutorial with no account, so progress is looked up with a null account
            // id rather than a resolved key.
            if (!RequiresTutorial())
            {
                return;
            }

            // Passing 0f asks whether the user adjusted the thrust HUD at any time since that
            // value. Any such adjustment means the user's choice is kept.
            if (TouchThrustHud.WasAdjustedByUserSince(0f))
            {
                return;
            }

            // A stored value above 0.01 counts as already set, so only zero or a near-zero value
            // is overwritten. For example, 0.005 is replaced and 0.5 is kept.
            if (GameSettings.CruiseSpeedPercent > 0.01f)
            {
                return;
            }

            // The new value comes from TutorialConstants.CruisePercentForMps applied to the ship's
            // max speed. The HUD is synced afterwards so it shows the new setting, and the
            // null-conditional skips the sync when no HUD instance exists.
            GameSettings.SetCruiseSpeedPercent(
                VelteDor.Shared.Tutorial.TutorialConstants.CruisePercentForMps(maxSpeedMps));
            TouchThrustHud.Instance?.SyncFromSettings();
        }
    }
}
