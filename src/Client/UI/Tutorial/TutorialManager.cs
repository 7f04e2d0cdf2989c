/*
 * Runs a step-by-step new-player tutorial on the HUD. A single MonoBehaviour, created under the
 * HUD canvas, asks the catalog for the first incomplete step of the resolved account. It runs that
 * step's setup, then shows flash, arrow and spotlight indicators that all share one indicator
 * handle. Game systems report player actions through the static Notify and TryHandle entry points.
 * The handlers check that the active step expects that action and is not yet recorded, then call
 * CompleteCurrentStep, which saves progress, cleans up and refreshes to the next step. Per-step
 * coroutines and the per-frame Update polls keep the hints alive and watch keys and distances.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using VelteDor.Client.Auth;
using VelteDor.Client.Gameplay;
using VelteDor.Client.Services.Store;
using VelteDor.Client.UI.Icons;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Client.UI.Tutorial
{
	/// <summary>
	/// All static entry points reach the one live component through _instance, so the class works
	/// as a scene-wide singleton even though it is a MonoBehaviour.
	/// </summary>
	public class TutorialManager : MonoBehaviour
	{
		/// <summary>
		/// Every flash, arrow and spotlight the tutorial shows is registered under this handle, so
		/// a single UiIndicator.Clear with it removes all of them at once; ApplyHint and
		/// StopActiveHint depend on that.
		/// </summary>
		private const string TutorialIndicatorHandle = "tutorial";

		/// <summary>
		/// Arrow icon resource paths. An arrow placed on one side of its target uses the icon that
		/// points back at the target: Bottom uses the up icon, Top the down icon, Left the right
		/// icon and Right the left icon.
		/// </summary>
		private const string AngleUpSvg = "FontAwesome/svg/solid/angle-up-solid-full";
		private const string AngleDownSvg = "FontAwesome/svg/solid/angle-down-solid-full";
		private const string AngleLeftSvg = "FontAwesome/svg/solid/angle-left-solid-full";
		private const string AngleRightSvg = "FontAwesome/svg/solid/angle-right-solid-full";

		/// <summary>
		/// Flash specs pair a base colour with a highlight colour, and the indicator alternates the
		/// target graphic between them. Most highlights share one orange value, while the base
		/// colours differ per target.
		/// </summary>
		private static readonly Color TutorialHighlightColor = new Color(0.72f, 0.28f, 0.02f, 0.92f);
		private static readonly Color RadarFlashBaseColor = Color.white;
		private static readonly Color RadarFlashHighlightColor = new Color(1f, 0.55f, 0.12f, 1f);
		private static readonly Color MinerFlashBaseColor = new Color(0.12f, 0.16f, 0.22f, 1f);
		private static readonly Color MinerFlashHighlightColor = new Color(1f, 0.55f, 0.12f, 1f);
		private static readonly Color MiningLaserArrowColor = new Color(1f, 0.55f, 0.12f, 0.95f);
		private static readonly Color MenuFlashBaseColor = Color.white;
		private static readonly Color MenuFlashHighlightColor = new Color(1f, 0.55f, 0.12f, 1f);
		private static readonly Color LocationBookFlashBaseColor = new Color(0.2f, 0.2f, 0.2f, 1f);
		private static readonly Color LocationBookFlashHighlightColor = new Color(1f, 0.55f, 0.12f, 1f);
		private static readonly Color PlatformLinkFlashBaseColor = new Color(1f, 1f, 1f, 0.04f);
		private static readonly Color StoreSellTabFlashHighlightColor = new Color(1f, 0.55f, 0.12f, 1f);
		private static readonly Color SpotlightDimColor = new Color(0f, 0f, 0f, 0.7f);
		/// <summary>
		/// Offset and size in pixels for the larger arrow style, used on module slots, radar grid
		/// cells and the loot buttons; the menu, store and location book arrows pass smaller values
		/// inline (14 offset, 28 or 32 size).
		/// </summary>
		private const float MiningLaserArrowOffsetPixels = 22f;
		private const float MiningLaserArrowSizePixels = 36f;
		/// <summary>
		/// Arrival threshold, shared by the practice target and the tutorial asteroid: a ship at
		/// 100 m or closer counts as arrived, so 100.0 m passes and 100.5 m does not.
		/// </summary>
		private const float PracticeTargetCompleteDistanceMeters = 100f;
		private const string PracticeTargetAlignSubtitle = "Target must stay in the circle";
		/// <summary>
		/// Length of the pause after the thrust step before the next step appears.
		/// DelayedRefreshAfterThrustStep counts it in 0.25 s real-time ticks, which makes 20 ticks.
		/// </summary>
		private const float ToolboxSpotlightDelaySeconds = 5f;

		/// <summary>
		/// The single live manager. Every Notify method forwards through it with a null-conditional
		/// call, so notifications arriving before EnsureExists succeeds are dropped.
		/// </summary>
		private static TutorialManager _instance;

		/// <summary>
		/// Progress key for every read and write of step completion. It is re-resolved on each
		/// Refresh and in the toolbox-originated handlers, so an account switch is picked up.
		/// </summary>
		private string _accountId = string.Empty;
		/// <summary>
		/// Step currently being driven; null when no step is active. Refresh compares it with the
		/// catalog's next step to decide whether BeginActiveStep must run again.
		/// </summary>
		private TutorialStepId? _activeStep;
		/// <summary>
		/// Definition of the active step. Hint coroutines and indicator predicates read its
		/// Completion kind to decide whether they still apply.
		/// </summary>
		private TutorialStepDefinition? _activeDefinition;
		private TutorialVideoPopup _videoPopup;
		/// <summary>
		/// Bits collected across frames during the movement step; the step completes once all six
		/// are set.
		/// </summary>
		private MovementKeyFlags _movementKeysUsed;
		/// <summary>
		/// Bits collected during the thrust step; the step completes once both increase and
		/// decrease have been pressed.
		/// </summary>
		private ThrustKeyFlags _thrustKeysUsed;
		/// <summary>
		/// Set on any spawn notification, even with the tutorial off, so a later movement step can
		/// show its video at once.
		/// </summary>
		private bool _playerSpawnedThisSession;
		/// <summary>
		/// Guards ShowActiveVideo, so the movement video plays at most once between step starts or
		/// resets.
		/// </summary>
		private bool _movementVideoShown;
		/// <summary>
		/// True while the post-thrust delay is running. Refresh only clears hints while it is set,
		/// so no step starts until the delay ends.
		/// </summary>
		private bool _toolboxSpotlightDelayPending;
		/// <summary>
		/// Handle of the post-thrust delay coroutine. StopDelayedStepRefresh also clears the
		/// pending flag when it stops it.
		/// </summary>
		private Coroutine _delayedStepRefreshRoutine;
		/// <summary>
		/// Each hint and watch coroutine has its own handle. A handle is non-null while its loop
		/// runs; Stop methods null it, and each loop nulls its own handle before exiting, so a
		/// finished routine is not stopped again.
		/// </summary>
		private Coroutine _tutorialAsteroidHintRoutine;
		private Coroutine _miningLaserHintRoutine;
		private Coroutine _radarHintRoutine;
		private Coroutine _radarApproachHintRoutine;
		private Coroutine _menuHintRoutine;
		private Coroutine _locationBookHintRoutine;
		private Coroutine _platformLinkHintRoutine;
		private Coroutine _storeServiceHintRoutine;
		private Coroutine _storeSellTabHintRoutine;
		private Coroutine _tutorialSellStoneWatchRoutine;
		private Coroutine _practiceTargetHintRoutine;
		private Coroutine _practiceTargetRadarHintRoutine;
		private Coroutine _practiceTargetBlasterHintRoutine;
		private Coroutine _practiceTargetDestroyWatchRoutine;
		private Coroutine _tutorialLootBoxRadarHintRoutine;
		private Coroutine _tutorialLootBoxApproachHintRoutine;
		private Coroutine _tutorialLootBoxOpenHintRoutine;
		private Coroutine _tutorialLootBoxLootHintRoutine;
		/// <summary>
		/// Combat entity id of the practice target; 0 means not yet known. It is set when the radar
		/// locks the target and survives step cleanup, so the destroy step can use it.
		/// </summary>
		private int _tutorialPracticeTargetEntityId;
		/// <summary>
		/// Stays true after the practice-target link is clicked for the rest of the step;
		/// PollPracticeTargetArrival completes the step only once it is set.
		/// </summary>
		private bool _practiceTargetLinkClicked;
		/// <summary>
		/// True while the ship is heading to the practice target after the link click. The
		/// autopilot handler clears it when navigation ends short of the target, which lets the
		/// link hint show again.
		/// </summary>
		private bool _practiceTargetNavigating;
		/// <summary>
		/// Stones counted from harvest results during the collection step; the HUD shows the larger
		/// of this and the inventory count.
		/// </summary>
		private int _tutorialStonesCollected;
		/// <summary>
		/// Combat entity id of the tutorial loot box; 0 means not yet known. Loot-box handlers
		/// ignore other boxes once it is set.
		/// </summary>
		private int _tutorialLootBoxEntityId;
		/// <summary>
		/// Stone counter panel, built lazily under this object the first time the collection step
		/// shows it.
		/// </summary>
		private GameObject _stoneCollectionHudRoot;
		private TextMeshProUGUI _stoneCollectionHudText;

		/// <summary>
		/// Creates the manager on the first call and only refreshes it on later calls. When the HUD
		/// canvas transform is missing, it returns without creating anything, so the Notify methods
		/// stay no-ops until a later call succeeds.
		/// </summary>
		public static void EnsureExists()
		{
			if (_instance != null)
			{
				_instance.Refresh();
				return;
			}

			Transform hud = GameHUD.Instance.GetHudCanvasTransform();
			if (hud == null)
			{
				return;
			}

			var go = new GameObject("TutorialManager");
			// worldPositionStays false keeps the new object in the canvas's local space, so UI
			// created under it, such as the stone HUD, lays out against the HUD canvas.
			go.transform.SetParent(hud, false);
			_instance = go.AddComponent<TutorialManager>();
			_instance.Initialize(hud);
		}

		/// <summary>
		/// Tears the manager down. Shutdown runs while _instance still points at it, so
		/// unsubscription and coroutine stops work on the live object. _instance is nulled before
		/// Destroy; Destroy finishes at end of frame, and OnDestroy then sees _instance != this and
		/// does not shut down a second time.
		/// </summary>
		public static void DestroyInstance()
		{
			if (_instance == null)
			{
				return;
			}

			_instance.Shutdown();
			GameObject go = _instance.gameObject;
			_instance = null;
			if (go != null)
			{
				Destroy(go);
			}
			// The video popup and indicator singletons were created by Initialize and are removed
			// together with the manager.
			TutorialVideoPopup.DestroyInstance();
			UiIndicator.DestroyInstance();
		}

		/// <summary>
		/// The indicator layer and video popup are created before Refresh because the first step
		/// may show both at once. The account is resolved before the new-player defaults are
		/// applied to it, and events are subscribed before the first Refresh so no change is missed
		/// after it.
		/// </summary>
		private void Initialize(Transform hudCanvasTransform)
		{
			UiIndicator.EnsureExists(hudCanvasTransform);
			_videoPopup = TutorialVideoPopup.Ensure(hudCanvasTransform);
			_accountId = TutorialProgress.ResolveAccountKey();
			TutorialCatalog.ApplyNewPlayerSessionDefaults(_accountId);
			GameSettings.Changed += OnSettingsChanged;
			TokenStorage.ActiveAccountChanged += OnActiveAccountChanged;
			ShipAutopilot.AutopilotDisengaged += OnAutopilotDisengaged;
			InventoryManager.Instance.OnInventoryUpdated += OnInventoryUpdatedForTutorial;
			Refresh();
		}

		/// <summary>
		/// Reverses everything Initialize set up: it unsubscribes each event, stops every hint,
		/// watch and delay coroutine, removes the tutorial asteroid, clears indicators and the
		/// popup, then resets the per-session fields. The inventory check lets shutdown proceed
		/// when the inventory manager is already gone.
		/// </summary>
		private void Shutdown()
		{
			GameSettings.Changed -= OnSettingsChanged;
			TokenStorage.ActiveAccountChanged -= OnActiveAccountChanged;
			ShipAutopilot.AutopilotDisengaged -= OnAutopilotDisengaged;
			if (InventoryManager.Instance != null)
			{
				InventoryManager.Instance.OnInventoryUpdated -= OnInventoryUpdatedForTutorial;
			}
			StopDelayedStepRefresh();
			StopTutorialAsteroidHintRoutine();
			StopMiningLaserHintRoutine();
			StopRadarHintRoutine();
			StopRadarApproachHintRoutine();
			StopMenuHintRoutine();
			StopLocationBookHintRoutine();
			StopPlatformLinkHintRoutine();
			StopStoreServiceHintRoutine();
			StopStoreSellTabHintRoutine();
			StopTutorialSellStoneWatchRoutine();
			StopPracticeTargetHintRoutine();
			StopPracticeTargetRadarHintRoutine();
			StopPracticeTargetBlasterHintRoutine();
			StopPracticeTargetDestroyWatchRoutine();
			StopTutorialLootBoxHintRoutines();
			TutorialAsteroidSpawner.DestroyIfExists();
			StopActiveHint();
			_videoPopup?.Hide();
			ResetSessionState();
		}

		/// <summary>
		/// Covers destruction that does not go through DestroyInstance. The identity check skips it
		/// when DestroyInstance already shut this object down and cleared _instance.
		/// </summary>
		private void OnDestroy()
		{
			if (_instance == this)
			{
				Shutdown();
			}
		}

		/// <summary>
		/// Runs the per-frame polls. Each one returns at once unless the active step is the one it
		/// watches, so only one of them does real work in a given frame.
		/// </summary>
		private void Update()
		{
			PollMovementKeys();
			PollThrustKeys();
			EnforceSpotlightMovementFreeze();
			PollPracticeTargetArrival();
			PollTutorialAsteroidArrival();
		}

		/// <summary>
		/// Runs on any settings change. Turning the tutorial off tears down hints, the popup and
		/// session state. Any other change re-evaluates through Refresh, which for an unchanged
		/// step only re-applies hints.
		/// </summary>
		private void OnSettingsChanged()
		{
			if (!GameSettings.PlayTutorialEnabled)
			{
				StopActiveHint();
				_videoPopup?.Hide();
				ResetSessionState();
				return;
			}

			Refresh();
		}

		/// <summary>
		/// Clears the session before resolving the new account, so the next Refresh sees no active
		/// step and begins the new account's first incomplete step from scratch instead of treating
		/// it as unchanged.
		/// </summary>
		private void OnActiveAccountChanged(string previousAccountId, string newAccountId)
		{
			StopActiveHint();
			_videoPopup?.Hide();
			ResetSessionState();
			_accountId = TutorialProgress.ResolveAccountKey();
			Refresh();
		}

		/// <summary>
		/// Clears per-session fields and the delayed refresh only. It does not stop hint
		/// coroutines, clear indicators or hide the stone HUD, so callers pair it with
		/// StopActiveHint or CompleteActiveStepCleanup. Clearing _activeStep makes the next Refresh
		/// call BeginActiveStep.
		/// </summary>
		private void ResetSessionState()
		{
			StopDelayedStepRefresh();
			_activeStep = null;
			_activeDefinition = null;
			_movementKeysUsed = MovementKeyFlags.None;
			_thrustKeysUsed = ThrustKeyFlags.None;
			_playerSpawnedThisSession = false;
			_movementVideoShown = false;
			_toolboxSpotlightDelayPending = false;
			_practiceTargetLinkClicked = false;
			_practiceTargetNavigating = false;
			_tutorialStonesCollected = 0;
			_tutorialLootBoxEntityId = 0;
			_tutorialPracticeTargetEntityId = 0;
		}

		/// <summary>
		/// Lets other systems ask for the current step to be re-evaluated after progress or
		/// settings change outside this class.
		/// </summary>
		public static void RefreshPendingSteps()
		{
			_instance?.Refresh();
		}

		/// <summary>
		/// Restarts the session view of the tutorial without touching saved progress: after the
		/// reset, Refresh begins whatever step is first incomplete as if newly reached.
		/// </summary>
		public static void PrepareReplay()
		{
			EnsureExists();
			if (_instance == null)
			{
				return;
			}

			_instance._videoPopup?.Hide();
			_instance.ResetSessionState();
			_instance.Refresh();
		}

		/// <summary>
		/// Records every step as done, turns the tutorial setting off and tears down the running
		/// step, the asteroid and session state. It then lifts the movement freeze explicitly and
		/// docks the radar, so no tutorial-imposed UI state remains.
		/// </summary>
		public static void FinishAllStepsAndStop()
		{
			EnsureExists();
			if (_instance == null)
			{
				return;
			}

			_instance._accountId = TutorialProgress.ResolveAccountKey();
			TutorialProgress.MarkAllStepsComplete(_instance._accountId);
			GameSettings.SetPlayTutorialEnabled(false);
			_instance.StopDelayedStepRefresh();
			TutorialAsteroidSpawner.DestroyIfExists();
			_instance.CompleteActiveStepCleanup();
			_instance.ResetSessionState();
			GameSettings.SetTutorialMovementFrozen(false);
			DockRadarForTutorial();
		}

		/// <summary>
		/// The only Notify entry point that creates the manager, so a spawn can bring the tutorial
		/// up before any other notification is handled.
		/// </summary>
		public static void NotifyPlayerSpawned()
		{
			EnsureExists();
			_instance?.HandlePlayerSpawned();
		}

		public static void NotifyToolboxOpened()
		{
			_instance?.HandleToolboxOpened();
		}

		public static void NotifyToolboxClosed()
		{
			_instance?.HandleToolboxClosed();
		}

		public static void NotifyRadarTappedFromToolbox()
		{
			_instance?.HandleRadarTappedFromToolbox();
		}

		public static void NotifyTutorialAsteroidVisualReady()
		{
			_instance?.HandleTutorialAsteroidVisualReady();
		}

		/// <summary>
		/// Static check that works without an instance. It is true only when the tutorial is on,
		/// the asteroid step is not recorded, and it is the first incomplete step for the currently
		/// resolved account.
		/// </summary>
		public static bool IsAsteroidStepActive()
		{
			if (!GameSettings.PlayTutorialEnabled)
			{
				return false;
			}

			string accountId = TutorialProgress.ResolveAccountKey();
			if (TutorialProgress.IsStepComplete(TutorialStepId.AsteroidSelected, accountId))
			{
				return false;
			}

			TutorialStepId? incomplete = TutorialCatalog.GetFirstIncompleteStep(accountId);
			return incomplete.HasValue && incomplete.Value == TutorialStepId.AsteroidSelected;
		}

		/// <summary>
		/// Forwarded from radar targeting; HandleRadarTargetLocked decides which of three step
		/// kinds, if any, the locked target completes.
		/// </summary>
		public static void NotifyRadarTargetLocked(Transform target)
		{
			_instance?.HandleRadarTargetLocked(target);
		}

		public static void NotifyRadarApproachClicked()
		{
			_instance?.HandleRadarApproachClicked();
		}

		public static void NotifyMenuOpenedFromToolbox()
		{
			_instance?.HandleMenuOpenedFromToolbox();
		}

		public static void NotifyLocationBookOpenedFromMenu()
		{
			_instance?.HandleLocationBookOpenedFromMenu();
		}

		/// <summary>
		/// The location name is compared in HandlePlatformLinkClicked, so clicks on other location
		/// book links are ignored.
		/// </summary>
		public static void NotifyPlatformLinkClicked(string locationName)
		{
			_instance?.HandlePlatformLinkClicked(locationName);
		}

		public static void NotifyStoreServiceClicked()
		{
			_instance?.HandleStoreServiceClicked();
		}

		public static void NotifyStoreSellTabClicked()
		{
			_instance?.HandleStoreSellTabClicked();
		}

		public static void NotifyStoreSellCompleted()
		{
			_instance?.HandleStoreSellCompleted();
		}

		public static void NotifyPracticeTargetLinkClicked(string locationName)
		{
			_instance?.HandlePracticeTargetLinkClicked(locationName);
		}

		/// <summary>
		/// Harvest results feed the stone collection count; only results against the expected
		/// asteroid id are counted.
		/// </summary>
		public static void NotifyTutorialHarvest(ShipActionResult result)
		{
			_instance?.HandleTutorialHarvest(result);
		}

		public static void NotifyTutorialCombatDestroyed(ShipActionResult result)
		{
			_instance?.HandleTutorialCombatDestroyed(result);
		}

		/// <summary>
		/// Returns true only when an instance exists and the click is the one the active
		/// mining-laser step waits for; then the step is completed and the weapon toggled here.
		/// </summary>
		public static bool TryHandleMiningLaserClick(ToolboxSkillIcon icon)
		{
			return _instance != null && _instance.HandleMiningLaserClick(icon);
		}

		public static bool TryHandleBlasterClick(ToolboxSkillIcon icon)
		{
			return _instance != null && _instance.HandleBlasterClick(icon);
		}

		/// <summary>
		/// True while the active step waits for the radar approach click. The step id is checked
		/// for completion separately from the definition's kind.
		/// </summary>
		public static bool IsRadarApproachHintActive =>
			_instance != null
				&& GameSettings.PlayTutorialEnabled
				&& _instance._activeDefinition.HasValue
				&& _instance._activeDefinition.Value.Completion == TutorialCompletionKind.RadarApproachClicked
				&& !TutorialProgress.IsStepComplete(TutorialStepId.RadarApproachClicked, _instance._accountId);

		/// <summary>
		/// Same test as the radar approach flag, for the loot box approach step.
		/// </summary>
		public static bool IsTutorialLootBoxApproachHintActive =>
			_instance != null
				&& GameSettings.PlayTutorialEnabled
				&& _instance._activeDefinition.HasValue
				&& _instance._activeDefinition.Value.Completion == TutorialCompletionKind.TutorialLootBoxApproachClicked
				&& !TutorialProgress.IsStepComplete(TutorialStepId.TutorialLootBoxApproachClicked, _instance._accountId);

		/// <summary>
		/// Either approach step flashes the same approach button, so both flags combine here.
		/// </summary>
		public static bool IsTutorialApproachButtonFlashActive =>
			IsRadarApproachHintActive || IsTutorialLootBoxApproachHintActive;

		/// <summary>
		/// Adds a reach test to the usual step checks, so the loot button flashes only once the
		/// tracked loot box is within looting range.
		/// </summary>
		public static bool IsTutorialLootButtonFlashActive =>
			_instance != null
				&& GameSettings.PlayTutorialEnabled
				&& _instance._activeDefinition.HasValue
				&& _instance._activeDefinition.Value.Completion == TutorialCompletionKind.TutorialLootBoxOpened
				&& !TutorialProgress.IsStepComplete(TutorialStepId.TutorialLootBoxOpened, _instance._accountId)
				&& _instance.IsTutorialLootBoxWithinReach();

		public static void NotifyTutorialLootBoxOpened(int entityId)
		{
			_instance?.HandleTutorialLootBoxOpened(entityId);
		}

		public static void NotifyLootAllClicked()
		{
			_instance?.HandleLootAllClicked();
		}

		/// <summary>
		/// Docked and floating mining laser clicks go through the same handler and the same step
		/// checks.
		/// </summary>
		public static bool TryHandleDockedMiningLaserClick(ToolboxSkillIcon icon)
		{
			return TryHandleMiningLaserClick(icon);
		}

		/// <summary>
		/// Core state machine. It resolves the account, applies defaults, backfills progress and
		/// finds the first incomplete step. A new step gets BeginActiveStep, which does setup and
		/// shows hints. For an unchanged step it only re-shows what is needed: the stone HUD, a
		/// cleared indicator for None, or one of the listed hint kinds. If no step or definition is
		/// found, the current step is cleaned up.
		/// </summary>
		private void Refresh()
		{
			if (!GameSettings.PlayTutorialEnabled)
			{
				StopActiveHint();
				ResetSessionState();
				return;
			}

			// During the post-thrust pause, hints are removed and nothing else changes;
			// DelayedRefreshAfterThrustStep calls Refresh again once the pause ends.
			if (_toolboxSpotlightDelayPending)
			{
				StopActiveHint();
				return;
			}

			_accountId = TutorialProgress.ResolveAccountKey();
			TutorialCatalog.ApplyNewPlayerSessionDefaults(_accountId);
			MigrateTutorialProgressIfNeeded();
			TutorialStepId? nextStep = TutorialCatalog.GetFirstIncompleteStep(_accountId);
			if (!nextStep.HasValue)
			{
				CompleteActiveStepCleanup();
				return;
			}

			TutorialStepDefinition? maybeDefinition = TutorialCatalog.GetDefinition(nextStep.Value);
			if (!maybeDefinition.HasValue)
			{
				CompleteActiveStepCleanup();
				return;
			}

			// A step counts as changed when none is active, which happens after
			// CompleteCurrentStep or a session reset, or when the catalog returns a different step
			// id.
			bool stepChanged = !_activeStep.HasValue || _activeStep.Value != nextStep.Value;
			_activeStep = nextStep.Value;
			_activeDefinition = maybeDefinition.Value;

			if (!CanRunStep(maybeDefinition.Value))
			{
				StopActiveHint();
				return;
			}

			if (stepChanged)
			{
				BeginActiveStep(maybeDefinition.Value);
				return;
			}

			// The collection step has no indicator of its own; a repeat refresh only re-shows the
			// counter HUD.
			if (IsStoneCollectionStepActive())
			{
				ShowStoneCollectionHud();
				return;
			}

			// For hint kind None, ApplyHint just clears the tutorial indicators.
			if (maybeDefinition.Value.Hint == TutorialHintKind.None)
			{
				ApplyHint(maybeDefinition.Value);
				return;
			}

			// Kinds not listed here, such as SpotlightToolboxClosed, are shown only when the step
			// begins, so a repeat Refresh does not rebuild that spotlight or re-freeze movement.
			if (maybeDefinition.Value.Hint == TutorialHintKind.FlashRadarIcon
				|| maybeDefinition.Value.Hint == TutorialHintKind.FlashMiningLaser
				|| maybeDefinition.Value.Hint == TutorialHintKind.FlashTutorialAsteroid
				|| maybeDefinition.Value.Hint == TutorialHintKind.SpotlightRadarApproach
				|| maybeDefinition.Value.Hint == TutorialHintKind.FlashMenuIcon
				|| maybeDefinition.Value.Hint == TutorialHintKind.FlashLocationBook
				|| maybeDefinition.Value.Hint == TutorialHintKind.FlashPlatformLink
				|| maybeDefinition.Value.Hint == TutorialHintKind.FlashStoreService
				|| maybeDefinition.Value.Hint == TutorialHintKind.FlashStoreSellTab
				|| maybeDefinition.Value.Hint == TutorialHintKind.FlashPracticeTargetLink
				|| maybeDefinition.Value.Hint == TutorialHintKind.FlashPracticeTargetRadar
				|| maybeDefinition.Value.Hint == TutorialHintKind.FlashPracticeTargetBlaster)
			{
				ApplyHint(maybeDefinition.Value);
			}
		}

		private bool CanRunStep(TutorialStepDefinition definition)
		{
			return true;
		}

		/// <summary>
		/// Arranges the UI each step needs (opening or closing the toolbox, docking or expanding
		/// the radar, showing the location book or store) and starts that step's polling coroutine.
		/// ApplyHint then runs once at the end, so the hint appears at once instead of on the
		/// coroutine's first tick.
		/// </summary>
		private void BeginActiveStep(TutorialStepDefinition definition)
		{
			switch (definition.Completion)
			{
				case TutorialCompletionKind.AllMovementKeysUsed:
					_movementKeysUsed = MovementKeyFlags.None;
					_movementVideoShown = false;
					// When the trigger is player spawn but no player is in game yet, the video
					// waits for HandlePlayerSpawned.
					if (definition.VideoTrigger == TutorialVideoTrigger.OnPlayerSpawn && IsPlayerInGame())
					{
						ShowActiveVideo();
					}

					break;
				case TutorialCompletionKind.ThrustIncreased:
					_thrustKeysUsed = ThrustKeyFlags.None;
					if (definition.VideoTrigger == TutorialVideoTrigger.OnStepStart)
					{
						ShowActiveVideo();
					}
					break;
				case TutorialCompletionKind.ToolboxOpened:
					// The toolbox is closed first so the player has to open it, which is the
					// action this step waits for.
					if (ToolboxMenuUI.IsOpen)
					{
						ToolboxMenuUI.Close();
					}

					DockRadarForTutorial();
					break;
				case TutorialCompletionKind.RadarTapped:
					DockRadarForTutorial();
					// The radar icon lives inside the toolbox, so the toolbox is opened for the
					// radar flash to have a visible target.
					if (!ToolboxMenuUI.IsOpen)
					{
						ToolboxMenuUI.Open();
					}

					StartRadarHintRoutine();
					break;
				case TutorialCompletionKind.AsteroidSelected:
					// The toolbox is closed and the radar docked, then the radar is expanded for
					// the tutorial, so it ends up expanded with the toolbox closed. The asteroid
					// is spawned before the hint routine looks for its radar cell.
					TutorialAsteroidSpawner.PrepareForAsteroidStep();
					EnsureToolboxAndRadarClosedForTutorial();
					RadarUI.Instance?.EnsureExpandedForTutorial();
					TutorialAsteroidSpawner.TryEnsureSpawned();
					StartTutorialAsteroidHintRoutine();
					break;
				case TutorialCompletionKind.MiningLaserClicked:
					StartMiningLaserHintRoutine();
					break;
				case TutorialCompletionKind.RadarApproachClicked:
					RadarUI.Instance?.EnsureExpandedForTutorial();
					StartRadarApproachHintRoutine();
					break;
				case TutorialCompletionKind.TutorialStonesCollected:
					// After a restart the tutorial asteroid is asked for again.
					TutorialAsteroidSpawner.TryEnsureSpawned();
					BeginTutorialStoneCollectionStep();
					break;
				case TutorialCompletionKind.MenuTapped:
					DockRadarForTutorial();
					// The menu entry is inside the toolbox, so the toolbox is opened
					// unconditionally for the menu, store and location book steps.
					ToolboxMenuUI.Open();
					StartMenuHintRoutine();
					break;
				case TutorialCompletionKind.LocationBookOpened:
					DockRadarForTutorial();
					ToolboxMenuUI.Open();
					// The location book button lives in the game menu, which is centred on screen
					// if it is not already open.
					if (!GameMenuUI.IsMenuOpen)
					{
						GameMenuUI.ShowCentered();
					}

					StartLocationBookHintRoutine();
					break;
				case TutorialCompletionKind.PlatformLinkClicked:
					DockRadarForTutorial();
					// The platform link sits in the location book, which is shown directly for
					// this step.
					LocationBook.Show();
					StartPlatformLinkHintRoutine();
					break;
				case TutorialCompletionKind.StoreServiceClicked:
					DockRadarForTutorial();
					ToolboxMenuUI.Open();
					StartStoreServiceHintRoutine();
					break;
				case TutorialCompletionKind.StoreSellTabClicked:
					// The sell tab belongs to the store window, so the store is opened when
					// closed.
					if (!StoreUI.IsOpen)
					{
						StoreUI.Show();
					}

					StartStoreSellTabHintRoutine();
					break;
				case TutorialCompletionKind.TutorialSellStones:
					BeginTutorialSellStonesStep();
					break;
				case TutorialCompletionKind.PracticeTargetLinkClicked:
					// Both link flags are cleared so arrival polling waits for a fresh click in
					// this step.
					_practiceTargetLinkClicked = false;
					_practiceTargetNavigating = false;
					// The store from the previous step is closed and the location book shown in
					// its place.
					if (StoreUI.IsOpen)
					{
						StoreUI.Hide();
					}

					DockRadarForTutorial();
					LocationBook.Show();
					StartPracticeTargetHintRoutine();
					break;
				case TutorialCompletionKind.PracticeTargetRadarSelected:
					// The location book and toolbox are closed so the expanded radar grid, where
					// the practice target must be selected, is not covered.
					LocationBook.Hide();
					if (ToolboxMenuUI.IsOpen)
					{
						ToolboxMenuUI.Close();
					}

					RadarUI.Instance?.EnsureExpandedForTutorial();
					StartPracticeTargetRadarHintRoutine();
					break;
				case TutorialCompletionKind.PracticeTargetBlasterClicked:
					StartPracticeTargetBlasterHintRoutine();
					break;
				case TutorialCompletionKind.PracticeTargetDestroyed:
					BeginPracticeTargetAlignStep();
					break;
				case TutorialCompletionKind.TutorialLootBoxRadarSelected:
					RadarUI.Instance?.EnsureExpandedForTutorial();
					StartTutorialLootBoxRadarHintRoutine();
					break;
				case TutorialCompletionKind.TutorialLootBoxApproachClicked:
					RadarUI.Instance?.EnsureExpandedForTutorial();
					StartTutorialLootBoxApproachHintRoutine();
					break;
				case TutorialCompletionKind.TutorialLootBoxOpened:
					RadarUI.Instance?.EnsureExpandedForTutorial();
					StartTutorialLootBoxOpenHintRoutine();
					break;
				case TutorialCompletionKind.TutorialLootBoxLootClicked:
					StartTutorialLootBoxLootHintRoutine();
					break;
			}

			// Runs for every completion kind, including those with no setup case above.
			ApplyHint(definition);
		}

		/// <summary>
		/// Records the spawn even with the tutorial off. During the asteroid step it re-requests
		/// the tutorial asteroid, which covers a respawn mid-step. During an unrecorded movement
		/// step it shows the video, which ShowActiveVideo limits to once.
		/// </summary>
		private void HandlePlayerSpawned()
		{
			_playerSpawnedThisSession = true;

			if (!GameSettings.PlayTutorialEnabled || !_activeStep.HasValue || !_activeDefinition.HasValue)
			{
				return;
			}

			TutorialStepDefinition definition = _activeDefinition.Value;
			if (definition.Completion == TutorialCompletionKind.AsteroidSelected
				&& !TutorialProgress.IsStepComplete(definition.StepId, _accountId))
			{
				TutorialAsteroidSpawner.TryEnsureSpawned();
				return;
			}

			if (definition.Completion != TutorialCompletionKind.AllMovementKeysUsed)
			{
				return;
			}

			if (TutorialProgress.IsStepComplete(definition.StepId, _accountId))
			{
				return;
			}

			ShowActiveVideo();
		}

		/// <summary>
		/// Shows the active step's video and its key checklist. For the movement step the flag
		/// limits this to once per step start; other steps show the video on every call.
		/// </summary>
		private void ShowActiveVideo()
		{
			if (!_activeDefinition.HasValue || _videoPopup == null)
			{
				return;
			}

			TutorialStepDefinition definition = _activeDefinition.Value;
			if (definition.Completion == TutorialCompletionKind.AllMovementKeysUsed)
			{
				if (_movementVideoShown)
				{
					return;
				}

				_movementVideoShown = true;
			}

			_videoPopup.Show(definition.VideoResourcePath);
			ShowKeyChecklistForActiveStep();
		}

		/// <summary>
		/// Shows six rotation keys for the movement step and the two thrust keys for the thrust
		/// step. Other completion kinds get no checklist.
		/// </summary>
		private void ShowKeyChecklistForActiveStep()
		{
			if (_videoPopup == null || !_activeDefinition.HasValue)
			{
				return;
			}

			switch (_activeDefinition.Value.Completion)
			{
				case TutorialCompletionKind.AllMovementKeysUsed:
					_videoPopup.ShowKeyChecklist(
						GameKeybindAction.RollLeft,
						GameKeybindAction.RollRight,
						GameKeybindAction.PitchUp,
						GameKeybindAction.PitchDown,
						GameKeybindAction.YawLeft,
						GameKeybindAction.YawRight);
					RefreshMovementKeyChecklist();
					break;
				case TutorialCompletionKind.ThrustIncreased:
					_videoPopup.ShowKeyChecklist(
						GameKeybindAction.ThrustIncrease,
						GameKeybindAction.ThrustDecrease);
					RefreshThrustKeyChecklist();
					break;
			}
		}

		/// <summary>
		/// Ticks each checklist row from its bit. With RollLeft and YawRight pressed, for example,
		/// only those two rows are ticked.
		/// </summary>
		private void RefreshMovementKeyChecklist()
		{
			if (_videoPopup == null)
			{
				return;
			}

			SetChecklistKey(GameKeybindAction.RollLeft, (_movementKeysUsed & MovementKeyFlags.RollLeft) != 0);
			SetChecklistKey(GameKeybindAction.RollRight, (_movementKeysUsed & MovementKeyFlags.RollRight) != 0);
			SetChecklistKey(GameKeybindAction.PitchUp, (_movementKeysUsed & MovementKeyFlags.PitchUp) != 0);
			SetChecklistKey(GameKeybindAction.PitchDown, (_movementKeysUsed & MovementKeyFlags.PitchDown) != 0);
			SetChecklistKey(GameKeybindAction.YawLeft, (_movementKeysUsed & MovementKeyFlags.YawLeft) != 0);
			SetChecklistKey(GameKeybindAction.YawRight, (_movementKeysUsed & MovementKeyFlags.YawRight) != 0);
		}

		private void RefreshThrustKeyChecklist()
		{
			if (_videoPopup == null)
			{
				return;
			}

			SetChecklistKey(GameKeybindAction.ThrustIncrease, (_thrustKeysUsed & ThrustKeyFlags.Increase) != 0);
			SetChecklistKey(GameKeybindAction.ThrustDecrease, (_thrustKeysUsed & ThrustKeyFlags.Decrease) != 0);
		}

		/// <summary>
		/// Static and routed through _instance, so it also works when called while no popup exists,
		/// in which case it does nothing.
		/// </summary>
		private static void SetChecklistKey(GameKeybindAction action, bool completed)
		{
			if (_instance?._videoPopup == null)
			{
				return;
			}

			_instance._videoPopup.SetKeyCompleted(action, completed);
		}

		/// <summary>
		/// Adds a key's bit whenever it is pressed during the movement step. Bits persist across
		/// frames, so keys may be pressed in any order and at any pace. After RollLeft, PitchUp and
		/// YawRight the set is 1|4|16 = 21, short of All = 63, so the step keeps waiting.
		/// </summary>
		private void PollMovementKeys()
		{
			if (!GameSettings.PlayTutorialEnabled || !_activeStep.HasValue || !_activeDefinition.HasValue)
			{
				return;
			}

			TutorialStepDefinition definition = _activeDefinition.Value;
			if (definition.Completion != TutorialCompletionKind.AllMovementKeysUsed)
			{
				return;
			}

			if (TutorialProgress.IsStepComplete(definition.StepId, _accountId))
			{
				return;
			}

			if (GameKeybinds.WasPressedThisFrame(GameKeybindAction.RollLeft))
			{
				_movementKeysUsed |= MovementKeyFlags.RollLeft;
			}

			if (GameKeybinds.WasPressedThisFrame(GameKeybindAction.RollRight))
			{
				_movementKeysUsed |= MovementKeyFlags.RollRight;
			}

			if (GameKeybinds.WasPressedThisFrame(GameKeybindAction.PitchUp))
			{
				_movementKeysUsed |= MovementKeyFlags.PitchUp;
			}

			if (GameKeybinds.WasPressedThisFrame(GameKeybindAction.PitchDown))
			{
				_movementKeysUsed |= MovementKeyFlags.PitchDown;
			}

			if (GameKeybinds.WasPressedThisFrame(GameKeybindAction.YawLeft))
			{
				_movementKeysUsed |= MovementKeyFlags.YawLeft;
			}

			if (GameKeybinds.WasPressedThisFrame(GameKeybindAction.YawRight))
			{
				_movementKeysUsed |= MovementKeyFlags.YawRight;
			}

			// The checklist is refreshed before the completion test, so the last key's tick is
			// shown before the step's cleanup hides the popup.
			RefreshMovementKeyChecklist();

			if ((_movementKeysUsed & MovementKeyFlags.All) != MovementKeyFlags.All)
			{
				return;
			}

			CompleteCurrentStep();
		}

		/// <summary>
		/// Same pattern as the movement poll for the two thrust keys. Pressing only increase gives
		/// 1, short of All = 3; the step completes once decrease is also pressed.
		/// </summary>
		private void PollThrustKeys()
		{
			if (!GameSettings.PlayTutorialEnabled || !_activeStep.HasValue || !_activeDefinition.HasValue)
			{
				return;
			}

			TutorialStepDefinition definition = _activeDefinition.Value;
			if (definition.Completion != TutorialCompletionKind.ThrustIncreased)
			{
				return;
			}

			if (TutorialProgress.IsStepComplete(definition.StepId, _accountId))
			{
				return;
			}

			if (GameKeybinds.WasPressedThisFrame(GameKeybindAction.ThrustIncrease))
			{
				_thrustKeysUsed |= ThrustKeyFlags.Increase;
			}

			if (GameKeybinds.WasPressedThisFrame(GameKeybindAction.ThrustDecrease))
			{
				_thrustKeysUsed |= ThrustKeyFlags.Decrease;
			}

			RefreshThrustKeyChecklist();

			if ((_thrustKeysUsed & ThrustKeyFlags.All) != ThrustKeyFlags.All)
			{
				return;
			}

			CompleteCurrentStep();
		}

		/// <summary>
		/// Clears the shared handle first, so the new indicators replace any from the previous
		/// step. Kinds without a case, including None, leave the screen with no tutorial
		/// indicators.
		/// </summary>
		private void ApplyHint(TutorialStepDefinition definition)
		{
			UiIndicator.Clear(TutorialIndicatorHandle);

			switch (definition.Hint)
			{
				case TutorialHintKind.SpotlightToolboxClosed:
					ShowToolboxOpenSpotlight();
					break;
				case TutorialHintKind.FlashRadarIcon:
					ShowRadarIconFlash();
					break;
				case TutorialHintKind.FlashTutorialAsteroid:
					ShowTutorialAsteroidHint();
					break;
				case TutorialHintKind.FlashMiningLaser:
					ShowMiningLaserHint();
					break;
				case TutorialHintKind.SpotlightRadarApproach:
					ShowRadarApproachHint();
					break;
				case TutorialHintKind.FlashMenuIcon:
					ShowMenuIconHint();
					break;
				case TutorialHintKind.FlashLocationBook:
					ShowLocationBookHint();
					break;
				case TutorialHintKind.FlashPlatformLink:
					ShowPlatformLinkHint();
					break;
				case TutorialHintKind.FlashStoreService:
					ShowStoreServiceHint();
					break;
				case TutorialHintKind.FlashStoreSellTab:
					ShowStoreSellTabHint();
					break;
				case TutorialHintKind.FlashPracticeTargetLink:
					ShowPracticeTargetLinkHint();
					break;
				case TutorialHintKind.FlashPracticeTargetRadar:
					ShowPracticeTargetRadarHint();
					break;
				case TutorialHintKind.FlashPracticeTargetBlaster:
					ShowPracticeTargetBlasterHint();
					break;
				default:
					break;
			}
		}

		/// <summary>
		/// Closes the toolbox, docks the radar and points at the closed toolbox button with a
		/// spotlight, a background flash and an arrow, each kept only while the toolbox stays
		/// closed. Movement is frozen only when the button is present and active; otherwise nothing
		/// is shown and the ship stays free.
		/// </summary>
		private void ShowToolboxOpenSpotlight()
		{
			if (ToolboxMenuUI.IsOpen)
			{
				ToolboxMenuUI.Close();
			}

			DockRadarForTutorial();

			RectTransform closedPanel = ToolboxMenuUI.ClosedButtonRect;
			if (closedPanel == null || !closedPanel.gameObject.activeInHierarchy)
			{
				return;
			}

			// While frozen, EnforceSpotlightMovementFreeze zeroes thrust and cruise every frame;
			// StopActiveHint lifts the freeze.
			GameSettings.SetTutorialMovementFrozen(true);

			UiIndicator.ShowSpotlight(
				TutorialIndicatorHandle,
				new UiIndicatorSpotlightSpec(
					closedPanel,
					80f,
					112f,
					32f,
					SpotlightDimColor,
					() => !ToolboxMenuUI.IsOpen));

			// The flash runs from the chrome palette's active tab colour to the tutorial
			// highlight, so it starts from the same colour family as the button it sits on.
			Graphic closedBackground = ToolboxMenuUI.ClosedBackgroundGraphic;
			if (closedBackground != null)
			{
				UiIndicator.ShowFlash(
					TutorialIndicatorHandle,
					new UiIndicatorFlashSpec(
						closedBackground,
						Win11WindowChrome.ActiveTabColor,
						TutorialHighlightColor,
						7f,
						() => !ToolboxMenuUI.IsOpen));
			}

			UiIndicator.ShowArrow(
				TutorialIndicatorHandle,
				new UiIndicatorArrowSpec(
					closedPanel,
					UiIndicatorSide.Right,
					14f,
					28f,
					default,
					null,
					() => !ToolboxMenuUI.IsOpen));
		}

		/// <summary>
		/// The local predicate is passed as the condition on both indicators. It turns false once
		/// the step changes or is recorded, or when the toolbox closes.
		/// </summary>
		private void ShowRadarIconFlash()
		{
			bool RadarFlashActive()
			{
				return _activeDefinition.HasValue
					&& _activeDefinition.Value.Completion == TutorialCompletionKind.RadarTapped
					&& ToolboxMenuUI.IsOpen
					&& !TutorialProgress.IsStepComplete(TutorialStepId.RadarTapped, _accountId);
			}

			// Without an open toolbox the radar cell is hidden, so nothing is shown; the refresh
			// coroutine or HandleToolboxOpened retries later.
			if (!ToolboxMenuUI.IsOpen)
			{
				return;
			}

			Graphic radarGraphic = ToolboxMenuUI.RadarItemFlashGraphic;
			RectTransform radarCell = ToolboxMenuUI.RadarItemCellRect;
			if (radarGraphic == null || radarCell == null || !radarCell.gameObject.activeInHierarchy)
			{
				return;
			}

			// The icon is converted for tint flashing first. It is cleared again here because the
			// refresh coroutine calls this method directly, not through ApplyHint.
			PrepareRadarIconForTintFlash(radarGraphic);
			UiIndicator.Clear(TutorialIndicatorHandle);
			UiIndicator.ShowFlash(
				TutorialIndicatorHandle,
				new UiIndicatorFlashSpec(
					radarGraphic,
					RadarFlashBaseColor,
					RadarFlashHighlightColor,
					7f,
					RadarFlashActive));
			UiIndicator.ShowArrow(
				TutorialIndicatorHandle,
				new UiIndicatorArrowSpec(
					radarCell,
					UiIndicatorSide.Bottom,
					14f,
					32f,
					MiningLaserArrowColor,
					AngleUpSvg,
					RadarFlashActive));
		}

		/// <summary>
		/// Stopping before starting keeps at most one radar hint loop alive when a step begins
		/// again.
		/// </summary>
		private void StartRadarHintRoutine()
		{
			StopRadarHintRoutine();
			_radarHintRoutine = StartCoroutine(RefreshRadarHintRoutine());
		}

		private void StopRadarHintRoutine()
		{
			if (_radarHintRoutine == null)
			{
				return;
			}

			StopCoroutine(_radarHintRoutine);
			_radarHintRoutine = null;
		}

		/// <summary>
		/// Rebuilds the radar hint every 0.5 s of scaled time, so indicators come back if the
		/// toolbox is rebuilt or reopened. The loop ends itself, clearing its handle, once the
		/// tutorial is off, the step differs or the step is recorded.
		/// </summary>
		private IEnumerator RefreshRadarHintRoutine()
		{
			while (true)
			{
				if (!GameSettings.PlayTutorialEnabled
					|| !_activeDefinition.HasValue
					|| _activeDefinition.Value.Completion != TutorialCompletionKind.RadarTapped
					|| TutorialProgress.IsStepComplete(TutorialStepId.RadarTapped, _accountId))
				{
					_radarHintRoutine = null;
					yield break;
				}

				ShowRadarIconFlash();
				yield return new WaitForSeconds(0.5f);
			}
		}

		/// <summary>
		/// Flashes the installed mining laser's icon and points a large down arrow at it while the
		/// mining-laser step is pending.
		/// </summary>
		private void ShowMiningLaserHint()
		{
			bool MiningLaserHintActive()
			{
				return _activeDefinition.HasValue
					&& _activeDefinition.Value.Completion == TutorialCompletionKind.MiningLaserClicked
					&& !TutorialProgress.IsStepComplete(TutorialStepId.MiningLaserClicked, _accountId);
			}

			if (!TryResolveMiningLaserHintTargets(out Graphic minerGraphic, out RectTransform minerCell))
			{
				return;
			}

			UiIndicator.Clear(TutorialIndicatorHandle);
			UiIndicator.ShowFlash(
				TutorialIndicatorHandle,
				new UiIndicatorFlashSpec(
					minerGraphic,
					MinerFlashBaseColor,
					MinerFlashHighlightColor,
					7f,
					MiningLaserHintActive));
			UiIndicator.ShowArrow(
				TutorialIndicatorHandle,
				new UiIndicatorArrowSpec(
					minerCell,
					UiIndicatorSide.Top,
					MiningLaserArrowOffsetPixels,
					MiningLaserArrowSizePixels,
					MiningLaserArrowColor,
					AngleDownSvg,
					MiningLaserHintActive));
		}

		/// <summary>
		/// Looks for the installed miner in three places: its floating toolbox visuals first, then
		/// its action bar slot, then the toolbox's generic miner item. When the ship has no miner,
		/// it returns false without trying the generic item.
		/// </summary>
		private bool TryResolveMiningLaserHintTargets(out Graphic graphic, out RectTransform cell)
		{
			graphic = null;
			cell = null;

			string installedMinerName = ResolveInstalledMinerModuleName();
			if (string.IsNullOrEmpty(installedMinerName))
			{
				return false;
			}

			if (ToolboxMenuUI.TryGetFloatingModuleVisuals(installedMinerName, out graphic, out cell))
			{
				return true;
			}

			if (ActionBarUI.TryGetModuleSlotVisuals(installedMinerName, out graphic, out cell))
			{
				return true;
			}

			graphic = ToolboxMenuUI.MinerItemFlashGraphic;
			cell = ToolboxMenuUI.MinerItemCellRect;
			return graphic != null && cell != null;
		}

		/// <summary>
		/// Reads the first miner module from the local ship's DNA. An empty string means none was
		/// found or it had no name.
		/// </summary>
		private static string ResolveInstalledMinerModuleName()
		{
			if (ShipActiveSkills.TryFindFirstMinerFromDna(
					ActionBarUI.ResolveLocalShipDna(),
					out ActiveSkillEntry miner)
				&& miner.Definition != null
				&& !string.IsNullOrEmpty(miner.Definition.Name))
			{
				return miner.Definition.Name;
			}

			return string.Empty;
		}

		/// <summary>
		/// Loops from earlier radar steps are stopped too, so they do not rebuild their own
		/// indicators over the mining hint.
		/// </summary>
		private void StartMiningLaserHintRoutine()
		{
			StopMiningLaserHintRoutine();
			StopRadarHintRoutine();
			StopRadarApproachHintRoutine();
			_miningLaserHintRoutine = StartCoroutine(RefreshMiningLaserHintRoutine());
		}

		private void StopMiningLaserHintRoutine()
		{
			if (_miningLaserHintRoutine == null)
			{
				return;
			}

			StopCoroutine(_miningLaserHintRoutine);
			_miningLaserHintRoutine = null;
		}

		private IEnumerator RefreshMiningLaserHintRoutine()
		{
			while (true)
			{
				if (!GameSettings.PlayTutorialEnabled
					|| !_activeDefinition.HasValue
					|| _activeDefinition.Value.Completion != TutorialCompletionKind.MiningLaserClicked
					|| TutorialProgress.IsStepComplete(TutorialStepId.MiningLaserClicked, _accountId))
				{
					_miningLaserHintRoutine = null;
					yield break;
				}

				ShowMiningLaserHint();
				yield return new WaitForSeconds(0.5f);
			}
		}

		/// <summary>
		/// Expands the radar on every call, so the approach button exists, then places a
		/// right-pointing arrow to its left.
		/// </summary>
		private void ShowRadarApproachHint()
		{
			RadarUI.Instance?.EnsureExpandedForTutorial();
			RectTransform approachButton = RadarUI.ApproachButtonRect;
			if (approachButton == null || !approachButton.gameObject.activeInHierarchy)
			{
				return;
			}

			UiIndicator.Clear(TutorialIndicatorHandle);
			UiIndicator.ShowArrow(
				TutorialIndicatorHandle,
				new UiIndicatorArrowSpec(
					approachButton,
					UiIndicatorSide.Left,
					14f,
					32f,
					MiningLaserArrowColor,
					AngleRightSvg,
					() => _activeDefinition.HasValue
						&& _activeDefinition.Value.Completion == TutorialCompletionKind.RadarApproachClicked
						&& !TutorialProgress.IsStepComplete(TutorialStepId.RadarApproachClicked, _accountId)));
		}

		/// <summary>
		/// The approach loop retries every half second, since the approach button may not be active
		/// on the first attempt.
		/// </summary>
		private void StartRadarApproachHintRoutine()
		{
			StopRadarApproachHintRoutine();
			_radarApproachHintRoutine = StartCoroutine(RefreshRadarApproachHintRoutine());
		}

		private void StopRadarApproachHintRoutine()
		{
			if (_radarApproachHintRoutine == null)
			{
				return;
			}

			StopCoroutine(_radarApproachHintRoutine);
			_radarApproachHintRoutine = null;
		}

		private IEnumerator RefreshRadarApproachHintRoutine()
		{
			while (true)
			{
				if (!GameSettings.PlayTutorialEnabled
					|| !_activeDefinition.HasValue
					|| _activeDefinition.Value.Completion != TutorialCompletionKind.RadarApproachClicked
					|| TutorialProgress.IsStepComplete(TutorialStepId.RadarApproachClicked, _accountId))
				{
					_radarApproachHintRoutine = null;
					yield break;
				}

				ShowRadarApproachHint();
				yield return new WaitForSeconds(0.5f);
			}
		}

		/// <summary>
		/// Spotlight, flash and arrow on the toolbox menu entry. The predicate drops them once the
		/// game menu opens, even before the step is recorded.
		/// </summary>
		private void ShowMenuIconHint()
		{
			bool MenuHintActive()
			{
				return _activeDefinition.HasValue
					&& _activeDefinition.Value.Completion == TutorialCompletionKind.MenuTapped
					&& ToolboxMenuUI.IsOpen
					&& !GameMenuUI.IsMenuOpen
					&& !TutorialProgress.IsStepComplete(TutorialStepId.MenuTapped, _accountId);
			}

			if (!ToolboxMenuUI.IsOpen)
			{
				return;
			}

			Graphic menuGraphic = ToolboxMenuUI.MenuItemFlashGraphic;
			RectTransform menuCell = ToolboxMenuUI.MenuItemCellRect;
			if (menuGraphic == null || menuCell == null || !menuCell.gameObject.activeInHierarchy)
			{
				return;
			}

			PrepareRadarIconForTintFlash(menuGraphic);
			UiIndicator.Clear(TutorialIndicatorHandle);
			UiIndicator.ShowSpotlight(
				TutorialIndicatorHandle,
				new UiIndicatorSpotlightSpec(
					menuCell,
					80f,
					112f,
					32f,
					SpotlightDimColor,
					MenuHintActive));
			UiIndicator.ShowFlash(
				TutorialIndicatorHandle,
				new UiIndicatorFlashSpec(
					menuGraphic,
					MenuFlashBaseColor,
					MenuFlashHighlightColor,
					7f,
					MenuHintActive));
			UiIndicator.ShowArrow(
				TutorialIndicatorHandle,
				new UiIndicatorArrowSpec(
					menuCell,
					UiIndicatorSide.Bottom,
					14f,
					32f,
					MiningLaserArrowColor,
					AngleUpSvg,
					MenuHintActive));
		}

		/// <summary>
		/// The location book loop is stopped too, since it reopens the game menu that this step
		/// waits for the player to open.
		/// </summary>
		private void StartMenuHintRoutine()
		{
			StopMenuHintRoutine();
			StopLocationBookHintRoutine();
			_menuHintRoutine = StartCoroutine(RefreshMenuHintRoutine());
		}

		private void StopMenuHintRoutine()
		{
			if (_menuHintRoutine == null)
			{
				return;
			}

			StopCoroutine(_menuHintRoutine);
			_menuHintRoutine = null;
		}

		private IEnumerator RefreshMenuHintRoutine()
		{
			while (true)
			{
				if (!GameSettings.PlayTutorialEnabled
					|| !_activeDefinition.HasValue
					|| _activeDefinition.Value.Completion != TutorialCompletionKind.MenuTapped
					|| TutorialProgress.IsStepComplete(TutorialStepId.MenuTapped, _accountId))
				{
					_menuHintRoutine = null;
					yield break;
				}

				ShowMenuIconHint();
				yield return new WaitForSeconds(0.5f);
			}
		}

		/// <summary>
		/// Opens the game menu if needed, then frames the location book button with a flash and
		/// arrows on both sides. They vanish once the book becomes visible.
		/// </summary>
		private void ShowLocationBookHint()
		{
			bool LocationBookHintActive()
			{
				return _activeDefinition.HasValue
					&& _activeDefinition.Value.Completion == TutorialCompletionKind.LocationBookOpened
					&& GameMenuUI.IsMenuOpen
					&& !LocationBook.IsVisible
					&& !TutorialProgress.IsStepComplete(TutorialStepId.LocationBookOpened, _accountId);
			}

			if (!ToolboxMenuUI.IsOpen)
			{
				return;
			}

			if (!GameMenuUI.IsMenuOpen)
			{
				GameMenuUI.ShowCentered();
			}

			Graphic locationBookGraphic = GameMenuUI.LocationBookFlashGraphic;
			RectTransform locationBookButton = GameMenuUI.LocationBookButtonRect;
			if (locationBookGraphic == null || locationBookButton == null || !locationBookButton.gameObject.activeInHierarchy)
			{
				return;
			}

			UiIndicator.Clear(TutorialIndicatorHandle);
			UiIndicator.ShowFlash(
				TutorialIndicatorHandle,
				new UiIndicatorFlashSpec(
					locationBookGraphic,
					LocationBookFlashBaseColor,
					LocationBookFlashHighlightColor,
					7f,
					LocationBookHintActive));
			UiIndicator.ShowArrow(
				TutorialIndicatorHandle,
				new UiIndicatorArrowSpec(
					locationBookButton,
					UiIndicatorSide.Left,
					14f,
					28f,
					MiningLaserArrowColor,
					AngleRightSvg,
					LocationBookHintActive));
			UiIndicator.ShowArrow(
				TutorialIndicatorHandle,
				new UiIndicatorArrowSpec(
					locationBookButton,
					UiIndicatorSide.Right,
					14f,
					28f,
					MiningLaserArrowColor,
					AngleLeftSvg,
					LocationBookHintActive));
		}

		/// <summary>
		/// The menu hint loop is stopped as well, so its spotlight does not return while the
		/// location book is highlighted.
		/// </summary>
		private void StartLocationBookHintRoutine()
		{
			StopLocationBookHintRoutine();
			StopMenuHintRoutine();
			_locationBookHintRoutine = StartCoroutine(RefreshLocationBookHintRoutine());
		}

		private void StopLocationBookHintRoutine()
		{
			if (_locationBookHintRoutine == null)
			{
				return;
			}

			StopCoroutine(_locationBookHintRoutine);
			_locationBookHintRoutine = null;
		}

		private IEnumerator RefreshLocationBookHintRoutine()
		{
			while (true)
			{
				if (!GameSettings.PlayTutorialEnabled
					|| !_activeDefinition.HasValue
					|| _activeDefinition.Value.Completion != TutorialCompletionKind.LocationBookOpened
					|| TutorialProgress.IsStepComplete(TutorialStepId.LocationBookOpened, _accountId))
				{
					_locationBookHintRoutine = null;
					yield break;
				}

				ShowLocationBookHint();
				yield return new WaitForSeconds(0.5f);
			}
		}

		/// <summary>
		/// Shows the location book when hidden, then frames the platform link with a flash and two
		/// facing arrows while the book stays visible.
		/// </summary>
		private void ShowPlatformLinkHint()
		{
			bool PlatformLinkHintActive()
			{
				return _activeDefinition.HasValue
					&& _activeDefinition.Value.Completion == TutorialCompletionKind.PlatformLinkClicked
					&& LocationBook.IsVisible
					&& !TutorialProgress.IsStepComplete(TutorialStepId.PlatformLinkClicked, _accountId);
			}

			if (!LocationBook.IsVisible)
			{
				LocationBook.Show();
			}

			Graphic linkGraphic = LocationBook.PlatformLinkFlashGraphic;
			RectTransform linkButton = LocationBook.PlatformLinkButtonRect;
			if (linkGraphic == null || linkButton == null || !linkButton.gameObject.activeInHierarchy)
			{
				return;
			}

			UiIndicator.Clear(TutorialIndicatorHandle);
			UiIndicator.ShowFlash(
				TutorialIndicatorHandle,
				new UiIndicatorFlashSpec(
					linkGraphic,
					PlatformLinkFlashBaseColor,
					LocationBookFlashHighlightColor,
					7f,
					PlatformLinkHintActive));
			UiIndicator.ShowArrow(
				TutorialIndicatorHandle,
				new UiIndicatorArrowSpec(
					linkButton,
					UiIndicatorSide.Left,
					14f,
					28f,
					MiningLaserArrowColor,
					AngleRightSvg,
					PlatformLinkHintActive));
			UiIndicator.ShowArrow(
				TutorialIndicatorHandle,
				new UiIndicatorArrowSpec(
					linkButton,
					UiIndicatorSide.Right,
					14f,
					28f,
					MiningLaserArrowColor,
					AngleLeftSvg,
					PlatformLinkHintActive));
		}

		/// <summary>
		/// The location book hint is stopped so it does not keep reopening the game menu while the
		/// player works in the book.
		/// </summary>
		private void StartPlatformLinkHintRoutine()
		{
			StopPlatformLinkHintRoutine();
			StopLocationBookHintRoutine();
			_platformLinkHintRoutine = StartCoroutine(RefreshPlatformLinkHintRoutine());
		}

		private void StopPlatformLinkHintRoutine()
		{
			if (_platformLinkHintRoutine == null)
			{
				return;
			}

			StopCoroutine(_platformLinkHintRoutine);
			_platformLinkHintRoutine = null;
		}

		private IEnumerator RefreshPlatformLinkHintRoutine()
		{
			while (true)
			{
				if (!GameSettings.PlayTutorialEnabled
					|| !_activeDefinition.HasValue
					|| _activeDefinition.Value.Completion != TutorialCompletionKind.PlatformLinkClicked
					|| TutorialProgress.IsStepComplete(TutorialStepId.PlatformLinkClicked, _accountId))
				{
					_platformLinkHintRoutine = null;
					yield break;
				}

				ShowPlatformLinkHint();
				yield return new WaitForSeconds(0.5f);
			}
		}

		/// <summary>
		/// Highlights the practice-target link like the platform link, but only while
		/// ShouldShowPracticeTargetLinkHint holds; once the player is travelling there or already
		/// in range, nothing is shown.
		/// </summary>
		private void ShowPracticeTargetLinkHint()
		{
			bool PracticeTargetHintActive()
			{
				return ShouldShowPracticeTargetLinkHint()
					&& LocationBook.IsVisible;
			}

			if (!ShouldShowPracticeTargetLinkHint())
			{
				return;
			}

			if (!LocationBook.IsVisible)
			{
				LocationBook.Show();
			}

			Graphic linkGraphic = LocationBook.PracticeTargetLinkFlashGraphic;
			RectTransform linkButton = LocationBook.PracticeTargetLinkButtonRect;
			if (linkGraphic == null || linkButton == null || !linkButton.gameObject.activeInHierarchy)
			{
				return;
			}

			UiIndicator.Clear(TutorialIndicatorHandle);
			UiIndicator.ShowFlash(
				TutorialIndicatorHandle,
				new UiIndicatorFlashSpec(
					linkGraphic,
					PlatformLinkFlashBaseColor,
					LocationBookFlashHighlightColor,
					7f,
					PracticeTargetHintActive));
			UiIndicator.ShowArrow(
				TutorialIndicatorHandle,
				new UiIndicatorArrowSpec(
					linkButton,
					UiIndicatorSide.Left,
					14f,
					28f,
					MiningLaserArrowColor,
					AngleRightSvg,
					PracticeTargetHintActive));
			UiIndicator.ShowArrow(
				TutorialIndicatorHandle,
				new UiIndicatorArrowSpec(
					linkButton,
					UiIndicatorSide.Right,
					14f,
					28f,
					MiningLaserArrowColor,
					AngleLeftSvg,
					PracticeTargetHintActive));
		}

		/// <summary>
		/// Every later practice-target loop and the platform link loop are stopped, so a restarted
		/// link step has only this loop running.
		/// </summary>
		private void StartPracticeTargetHintRoutine()
		{
			StopPracticeTargetHintRoutine();
			StopPracticeTargetRadarHintRoutine();
			StopPracticeTargetBlasterHintRoutine();
			StopPracticeTargetDestroyWatchRoutine();
			StopPlatformLinkHintRoutine();
			_practiceTargetHintRoutine = StartCoroutine(RefreshPracticeTargetHintRoutine());
		}

		private void StopPracticeTargetHintRoutine()
		{
			if (_practiceTargetHintRoutine == null)
			{
				return;
			}

			StopCoroutine(_practiceTargetHintRoutine);
			_practiceTargetHintRoutine = null;
		}

		/// <summary>
		/// Unlike the other hint loops, this one keeps running while the hint is suppressed during
		/// navigation. If autopilot stops short and the suppression lifts, the hint comes back on
		/// the next tick.
		/// </summary>
		private IEnumerator RefreshPracticeTargetHintRoutine()
		{
			while (true)
			{
				if (!GameSettings.PlayTutorialEnabled
					|| !_activeDefinition.HasValue
					|| _activeDefinition.Value.Completion != TutorialCompletionKind.PracticeTargetLinkClicked
					|| TutorialProgress.IsStepComplete(TutorialStepId.PracticeTargetLinkClicked, _accountId))
				{
					_practiceTargetHintRoutine = null;
					yield break;
				}

				if (ShouldShowPracticeTargetLinkHint())
				{
					ShowPracticeTargetLinkHint();
				}

				yield return new WaitForSeconds(0.5f);
			}
		}

		/// <summary>
		/// False while navigating or once within 100 m, so the link is not highlighted when
		/// clicking it would do nothing new.
		/// </summary>
		private bool ShouldShowPracticeTargetLinkHint()
		{
			return _activeDefinition.HasValue
				&& _activeDefinition.Value.Completion == TutorialCompletionKind.PracticeTargetLinkClicked
				&& !_practiceTargetNavigating
				&& !IsWithinPracticeTargetRange()
				&& !TutorialProgress.IsStepComplete(TutorialStepId.PracticeTargetLinkClicked, _accountId);
		}

		/// <summary>
		/// Distance test against the location book's practice target position. Without a known ship
		/// position it is false; at 80 m it is true.
		/// </summary>
		private bool IsWithinPracticeTargetRange()
		{
			if (!TryGetLocalShipWorldPosition(out Vector3 shipPosition))
			{
				return false;
			}

			return Vector3.Distance(shipPosition, LocationBook.PracticeTargetPosition) <= PracticeTargetCompleteDistanceMeters;
		}

		/// <summary>
		/// Prefers the controller's visual model position and falls back to the local ship root. It
		/// is false only when neither is available.
		/// </summary>
		private static bool TryGetLocalShipWorldPosition(out Vector3 position)
		{
			position = default;
			ShipController localController = LocalShipUtility.ResolveLocalShipController();
			if (localController != null && localController.visualModel != null)
			{
				position = localController.visualModel.position;
				return true;
			}

			Transform root = LocalShipUtility.LocalShipRoot;
			if (root == null)
			{
				return false;
			}

			position = root.position;
			return true;
		}

		/// <summary>
		/// Finds the nearby practice target and makes the radar favour and highlight it, then
		/// requests a scan. When its grid cell exists, a right-pointing arrow is placed to its
		/// left. With no target found, the radar highlight and priority are cleared instead.
		/// </summary>
		private void ShowPracticeTargetRadarHint()
		{
			if (!TutorialPracticeTarget.TryFindNearbyPracticeTarget(out EntityInfo target, out _))
			{
				RadarUI.Instance?.ClearTutorialCellHighlight();
				RadarUI.Instance?.ClearTutorialGridPriorityEntity();
				return;
			}

			RadarUI.Instance?.SetTutorialGridPriorityEntity(target);
			RadarUI.Instance?.SetTutorialCellHighlight(target);
			RadarUI.Instance?.RequestImmediateScan();

			// The grid cell may not exist until the requested scan has filled the grid, so the
			// loop's next tick retries.
			if (RadarUI.Instance == null || !RadarUI.Instance.TryGetGridCellRectTransform(target, out RectTransform gridCell))
			{
				return;
			}

			UiIndicator.Clear(TutorialIndicatorHandle);
			UiIndicator.ShowArrow(
				TutorialIndicatorHandle,
				new UiIndicatorArrowSpec(
					gridCell,
					UiIndicatorSide.Left,
					MiningLaserArrowOffsetPixels,
					MiningLaserArrowSizePixels,
					MiningLaserArrowColor,
					AngleRightSvg,
					() => _activeDefinition.HasValue
						&& _activeDefinition.Value.Completion == TutorialCompletionKind.PracticeTargetRadarSelected
						&& !TutorialProgress.IsStepComplete(TutorialStepId.PracticeTargetRadarSelected, _accountId)));
		}

		/// <summary>
		/// The blaster and destroy loops of later steps are stopped, so a restarted radar step does
		/// not run them in parallel.
		/// </summary>
		private void StartPracticeTargetRadarHintRoutine()
		{
			StopPracticeTargetRadarHintRoutine();
			StopPracticeTargetBlasterHintRoutine();
			StopPracticeTargetDestroyWatchRoutine();
			_practiceTargetRadarHintRoutine = StartCoroutine(RefreshPracticeTargetRadarHintRoutine());
		}

		private void StopPracticeTargetRadarHintRoutine()
		{
			if (_practiceTargetRadarHintRoutine == null)
			{
				return;
			}

			StopCoroutine(_practiceTargetRadarHintRoutine);
			_practiceTargetRadarHintRoutine = null;
		}

		private IEnumerator RefreshPracticeTargetRadarHintRoutine()
		{
			while (true)
			{
				if (!GameSettings.PlayTutorialEnabled
					|| !_activeDefinition.HasValue
					|| _activeDefinition.Value.Completion != TutorialCompletionKind.PracticeTargetRadarSelected
					|| TutorialProgress.IsStepComplete(TutorialStepId.PracticeTargetRadarSelected, _accountId))
				{
					_practiceTargetRadarHintRoutine = null;
					yield break;
				}

				ShowPracticeTargetRadarHint();
				yield return new WaitForSeconds(0.5f);
			}
		}

		/// <summary>
		/// Uses the miner's flash colours and arrow style on the installed blaster's icon.
		/// </summary>
		private void ShowPracticeTargetBlasterHint()
		{
			bool BlasterHintActive()
			{
				return _activeDefinition.HasValue
					&& _activeDefinition.Value.Completion == TutorialCompletionKind.PracticeTargetBlasterClicked
					&& !TutorialProgress.IsStepComplete(TutorialStepId.PracticeTargetBlasterClicked, _accountId);
			}

			if (!TryResolveBlasterHintTargets(out Graphic blasterGraphic, out RectTransform blasterCell))
			{
				return;
			}

			UiIndicator.Clear(TutorialIndicatorHandle);
			UiIndicator.ShowFlash(
				TutorialIndicatorHandle,
				new UiIndicatorFlashSpec(
					blasterGraphic,
					MinerFlashBaseColor,
					MinerFlashHighlightColor,
					7f,
					BlasterHintActive));
			UiIndicator.ShowArrow(
				TutorialIndicatorHandle,
				new UiIndicatorArrowSpec(
					blasterCell,
					UiIndicatorSide.Top,
					MiningLaserArrowOffsetPixels,
					MiningLaserArrowSizePixels,
					MiningLaserArrowColor,
					AngleDownSvg,
					BlasterHintActive));
		}

		/// <summary>
		/// Same lookup as for the miner, but without the generic toolbox fallback: with no floating
		/// or action bar visuals, no hint is shown.
		/// </summary>
		private bool TryResolveBlasterHintTargets(out Graphic graphic, out RectTransform cell)
		{
			graphic = null;
			cell = null;

			string installedBlasterName = ResolveInstalledBlasterModuleName();
			if (string.IsNullOrEmpty(installedBlasterName))
			{
				return false;
			}

			if (ToolboxMenuUI.TryGetFloatingModuleVisuals(installedBlasterName, out graphic, out cell))
			{
				return true;
			}

			return ActionBarUI.TryGetModuleSlotVisuals(installedBlasterName, out graphic, out cell);
		}

		/// <summary>
		/// Reads the first blaster module from the local ship's DNA. An empty string means none was
		/// found or it had no name.
		/// </summary>
		private static string ResolveInstalledBlasterModuleName()
		{
			if (ShipActiveSkills.TryFindFirstBlasterFromDna(
					ActionBarUI.ResolveLocalShipDna(),
					out ActiveSkillEntry blaster)
				&& blaster.Definition != null
				&& !string.IsNullOrEmpty(blaster.Definition.Name))
			{
				return blaster.Definition.Name;
			}

			return string.Empty;
		}

		private void StartPracticeTargetBlasterHintRoutine()
		{
			StopPracticeTargetBlasterHintRoutine();
			StopPracticeTargetDestroyWatchRoutine();
			_practiceTargetBlasterHintRoutine = StartCoroutine(RefreshPracticeTargetBlasterHintRoutine());
		}

		private void StopPracticeTargetBlasterHintRoutine()
		{
			if (_practiceTargetBlasterHintRoutine == null)
			{
				return;
			}

			StopCoroutine(_practiceTargetBlasterHintRoutine);
			_practiceTargetBlasterHintRoutine = null;
		}

		private IEnumerator RefreshPracticeTargetBlasterHintRoutine()
		{
			while (true)
			{
				if (!GameSettings.PlayTutorialEnabled
					|| !_activeDefinition.HasValue
					|| _activeDefinition.Value.Completion != TutorialCompletionKind.PracticeTargetBlasterClicked
					|| TutorialProgress.IsStepComplete(TutorialStepId.PracticeTargetBlasterClicked, _accountId))
				{
					_practiceTargetBlasterHintRoutine = null;
					yield break;
				}

				ShowPracticeTargetBlasterHint();
				yield return new WaitForSeconds(0.5f);
			}
		}

		/// <summary>
		/// Makes sure the target's entity id is known, expands the radar and shows the aiming video
		/// along the top edge with its subtitle. It then starts polling for the target's
		/// destruction.
		/// </summary>
		private void BeginPracticeTargetAlignStep()
		{
			EnsureTrackedPracticeTargetEntityId();
			RadarUI.Instance?.EnsureExpandedForTutorial();
			_videoPopup?.Show(
				"tutorial/align_blaster",
				TutorialVideoLayout.TopEdge);
			_videoPopup?.ShowSubtitle(PracticeTargetAlignSubtitle);
			StartPracticeTargetDestroyWatchRoutine();
		}

		/// <summary>
		/// Keeps any id already known. Otherwise it takes the radar-locked target when that is the
		/// practice target and resolves to a positive id, and failing that, the nearby practice
		/// target found by search. If neither works, the id stays 0 for a later retry.
		/// </summary>
		private void EnsureTrackedPracticeTargetEntityId()
		{
			if (_tutorialPracticeTargetEntityId > 0)
			{
				return;
			}

			Transform locked = RadarUI.Instance?.GetLockedTarget();
			if (locked != null && TutorialPracticeTarget.IsPracticeTargetTransform(locked))
			{
				_tutorialPracticeTargetEntityId = EntityInfo.ResolveTargetEntityId(locked);
				if (_tutorialPracticeTargetEntityId > 0)
				{
					return;
				}
			}

			if (TutorialPracticeTarget.TryFindNearbyPracticeTarget(out EntityInfo target, out _)
				&& target != null)
			{
				_tutorialPracticeTargetEntityId = target.GetCombatEntityId();
			}
		}

		private void StartPracticeTargetDestroyWatchRoutine()
		{
			StopPracticeTargetDestroyWatchRoutine();
			_practiceTargetDestroyWatchRoutine = StartCoroutine(WatchPracticeTargetDestroyRoutine());
		}

		private void StopPracticeTargetDestroyWatchRoutine()
		{
			if (_practiceTargetDestroyWatchRoutine == null)
			{
				return;
			}

			StopCoroutine(_practiceTargetDestroyWatchRoutine);
			_practiceTargetDestroyWatchRoutine = null;
		}

		/// <summary>
		/// Polls every 0.25 s, so destruction is still noticed when no combat result reaches
		/// HandleTutorialCombatDestroyed.
		/// </summary>
		private IEnumerator WatchPracticeTargetDestroyRoutine()
		{
			while (true)
			{
				if (!GameSettings.PlayTutorialEnabled
					|| !_activeDefinition.HasValue
					|| _activeDefinition.Value.Completion != TutorialCompletionKind.PracticeTargetDestroyed
					|| TutorialProgress.IsStepComplete(TutorialStepId.PracticeTargetDestroyed, _accountId))
				{
					_practiceTargetDestroyWatchRoutine = null;
					yield break;
				}

				TryCompletePracticeTargetDestroyStep();
				yield return new WaitForSeconds(0.25f);
			}
		}

		/// <summary>
		/// Resolves the target id lazily if it is still 0, and completes once the tracked target
		/// reports destroyed. An unresolved id leaves the step waiting.
		/// </summary>
		private void TryCompletePracticeTargetDestroyStep()
		{
			if (!GameSettings.PlayTutorialEnabled
				|| !_activeStep.HasValue
				|| !_activeDefinition.HasValue)
			{
				return;
			}

			if (_activeDefinition.Value.Completion != TutorialCompletionKind.PracticeTargetDestroyed)
			{
				return;
			}

			if (TutorialProgress.IsStepComplete(TutorialStepId.PracticeTargetDestroyed, _accountId))
			{
				return;
			}

			if (_tutorialPracticeTargetEntityId <= 0)
			{
				EnsureTrackedPracticeTargetEntityId();
			}

			if (_tutorialPracticeTargetEntityId > 0
				&& TutorialPracticeTarget.IsTrackedTargetDestroyed(_tutorialPracticeTargetEntityId))
			{
				CompletePracticeTargetDestroyStep();
			}
		}

		/// <summary>
		/// Completes the destroy step from a combat result, but only when the result reports a
		/// destroyed target that is the practice target.
		/// </summary>
		private void HandleTutorialCombatDestroyed(ShipActionResult result)
		{
			if (!GameSettings.PlayTutorialEnabled
				|| !_activeStep.HasValue
				|| !_activeDefinition.HasValue)
			{
				return;
			}

			if (_activeDefinition.Value.Completion != TutorialCompletionKind.PracticeTargetDestroyed)
			{
				return;
			}

			if (TutorialProgress.IsStepComplete(TutorialStepId.PracticeTargetDestroyed, _accountId))
			{
				return;
			}

			if (result == null || !result.TargetDestroyed)
			{
				return;
			}

			if (!IsTutorialPracticeTargetDestroy(result))
			{
				return;
			}

			CompletePracticeTargetDestroyStep();
		}

		/// <summary>
		/// A match on the tracked id is enough. Otherwise TutorialPracticeTarget judges the id and
		/// display name, so the step can complete even if the id was never tracked.
		/// </summary>
		private bool IsTutorialPracticeTargetDestroy(ShipActionResult result)
		{
			if (_tutorialPracticeTargetEntityId > 0
				&& result.TargetEntityId == _tutorialPracticeTargetEntityId)
			{
				return true;
			}

			return TutorialPracticeTarget.IsPracticeTargetEntityId(result.TargetEntityId, result.TargetDisplayName);
		}

		/// <summary>
		/// The watch loop is stopped before completion so it cannot call completion a second time,
		/// and the aiming video is hidden.
		/// </summary>
		private void CompletePracticeTargetDestroyStep()
		{
			StopPracticeTargetDestroyWatchRoutine();
			_videoPopup?.Hide();
			CompleteCurrentStep();
		}

		/// <summary>
		/// Keeps an existing positive id and otherwise takes the nearby loot box found by search.
		/// </summary>
		private void EnsureTrackedTutorialLootBoxEntityId()
		{
			if (_tutorialLootBoxEntityId > 0)
			{
				return;
			}

			if (TutorialLootBox.TryFindNearbyLootBox(out EntityInfo target, out _)
				&& target != null)
			{
				_tutorialLootBoxEntityId = target.GetCombatEntityId();
			}
		}

		/// <summary>
		/// Unlike EnsureTrackedTutorialLootBoxEntityId, this overwrites the tracked id on every
		/// tick with the box currently found. HandleRadarTargetLocked then accepts only a lock on
		/// that box.
		/// </summary>
		private void ShowTutorialLootBoxRadarHint()
		{
			if (!TutorialLootBox.TryFindNearbyLootBox(out EntityInfo target, out _))
			{
				RadarUI.Instance?.ClearTutorialCellHighlight();
				RadarUI.Instance?.ClearTutorialGridPriorityEntity();
				return;
			}

			_tutorialLootBoxEntityId = target.GetCombatEntityId();
			RadarUI.Instance?.SetTutorialGridPriorityEntity(target);
			RadarUI.Instance?.SetTutorialCellHighlight(target);
			RadarUI.Instance?.RequestImmediateScan();

			if (RadarUI.Instance == null || !RadarUI.Instance.TryGetGridCellRectTransform(target, out RectTransform gridCell))
			{
				return;
			}

			UiIndicator.Clear(TutorialIndicatorHandle);
			UiIndicator.ShowArrow(
				TutorialIndicatorHandle,
				new UiIndicatorArrowSpec(
					gridCell,
					UiIndicatorSide.Left,
					MiningLaserArrowOffsetPixels,
					MiningLaserArrowSizePixels,
					MiningLaserArrowColor,
					AngleRightSvg,
					() => _activeDefinition.HasValue
						&& _activeDefinition.Value.Completion == TutorialCompletionKind.TutorialLootBoxRadarSelected
						&& !TutorialProgress.IsStepComplete(TutorialStepId.TutorialLootBoxRadarSelected, _accountId)));
		}

		/// <summary>
		/// Stops every loot box loop before starting, so a restarted loot box sequence never runs
		/// two of them at once.
		/// </summary>
		private void StartTutorialLootBoxRadarHintRoutine()
		{
			StopTutorialLootBoxHintRoutines();
			_tutorialLootBoxRadarHintRoutine = StartCoroutine(RefreshTutorialLootBoxRadarHintRoutine());
		}

		private IEnumerator RefreshTutorialLootBoxRadarHintRoutine()
		{
			while (true)
			{
				if (!GameSettings.PlayTutorialEnabled
					|| !_activeDefinition.HasValue
					|| _activeDefinition.Value.Completion != TutorialCompletionKind.TutorialLootBoxRadarSelected
					|| TutorialProgress.IsStepComplete(TutorialStepId.TutorialLootBoxRadarSelected, _accountId))
				{
					_tutorialLootBoxRadarHintRoutine = null;
					yield break;
				}

				ShowTutorialLootBoxRadarHint();
				yield return new WaitForSeconds(0.5f);
			}
		}

		/// <summary>
		/// Same button as the radar approach hint, but the arrow comes from above with the larger
		/// style.
		/// </summary>
		private void ShowTutorialLootBoxApproachHint()
		{
			RadarUI.Instance?.EnsureExpandedForTutorial();
			RectTransform approachButton = RadarUI.ApproachButtonRect;
			if (approachButton == null || !approachButton.gameObject.activeInHierarchy)
			{
				return;
			}

			UiIndicator.Clear(TutorialIndicatorHandle);
			UiIndicator.ShowArrow(
				TutorialIndicatorHandle,
				new UiIndicatorArrowSpec(
					approachButton,
					UiIndicatorSide.Top,
					MiningLaserArrowOffsetPixels,
					MiningLaserArrowSizePixels,
					MiningLaserArrowColor,
					AngleDownSvg,
					() => _activeDefinition.HasValue
						&& _activeDefinition.Value.Completion == TutorialCompletionKind.TutorialLootBoxApproachClicked
						&& !TutorialProgress.IsStepComplete(TutorialStepId.TutorialLootBoxApproachClicked, _accountId)));
		}

		private void StartTutorialLootBoxApproachHintRoutine()
		{
			StopTutorialLootBoxApproachHintRoutine();
			_tutorialLootBoxApproachHintRoutine = StartCoroutine(RefreshTutorialLootBoxApproachHintRoutine());
		}

		private void StopTutorialLootBoxApproachHintRoutine()
		{
			if (_tutorialLootBoxApproachHintRoutine == null)
			{
				return;
			}

			StopCoroutine(_tutorialLootBoxApproachHintRoutine);
			_tutorialLootBoxApproachHintRoutine = null;
		}

		private IEnumerator RefreshTutorialLootBoxApproachHintRoutine()
		{
			while (true)
			{
				if (!GameSettings.PlayTutorialEnabled
					|| !_activeDefinition.HasValue
					|| _activeDefinition.Value.Completion != TutorialCompletionKind.TutorialLootBoxApproachClicked
					|| TutorialProgress.IsStepComplete(TutorialStepId.TutorialLootBoxApproachClicked, _accountId))
				{
					_tutorialLootBoxApproachHintRoutine = null;
					yield break;
				}

				ShowTutorialLootBoxApproachHint();
				yield return new WaitForSeconds(0.5f);
			}
		}

		/// <summary>
		/// Shows the loot button arrow only while the tracked box is within looting reach, and its
		/// predicate drops the arrow once the box is out of reach.
		/// </summary>
		private void ShowTutorialLootBoxOpenHint()
		{
			EnsureTrackedTutorialLootBoxEntityId();
			if (!IsTutorialLootBoxWithinReach())
			{
				return;
			}

			RectTransform lootButton = RadarUI.LootButtonRect;
			if (lootButton == null || !lootButton.gameObject.activeInHierarchy)
			{
				return;
			}

			UiIndicator.Clear(TutorialIndicatorHandle);
			UiIndicator.ShowArrow(
				TutorialIndicatorHandle,
				new UiIndicatorArrowSpec(
					lootButton,
					UiIndicatorSide.Top,
					MiningLaserArrowOffsetPixels,
					MiningLaserArrowSizePixels,
					MiningLaserArrowColor,
					AngleDownSvg,
					() => _activeDefinition.HasValue
						&& _activeDefinition.Value.Completion == TutorialCompletionKind.TutorialLootBoxOpened
						&& !TutorialProgress.IsStepComplete(TutorialStepId.TutorialLootBoxOpened, _accountId)
						&& IsTutorialLootBoxWithinReach()));
		}

		private void StartTutorialLootBoxOpenHintRoutine()
		{
			StopTutorialLootBoxOpenHintRoutine();
			_tutorialLootBoxOpenHintRoutine = StartCoroutine(RefreshTutorialLootBoxOpenHintRoutine());
		}

		private void StopTutorialLootBoxOpenHintRoutine()
		{
			if (_tutorialLootBoxOpenHintRoutine == null)
			{
				return;
			}

			StopCoroutine(_tutorialLootBoxOpenHintRoutine);
			_tutorialLootBoxOpenHintRoutine = null;
		}

		private IEnumerator RefreshTutorialLootBoxOpenHintRoutine()
		{
			while (true)
			{
				if (!GameSettings.PlayTutorialEnabled
					|| !_activeDefinition.HasValue
					|| _activeDefinition.Value.Completion != TutorialCompletionKind.TutorialLootBoxOpened
					|| TutorialProgress.IsStepComplete(TutorialStepId.TutorialLootBoxOpened, _accountId))
				{
					_tutorialLootBoxOpenHintRoutine = null;
					yield break;
				}

				// Indicators are cleared while the box is out of reach, so the arrow disappears
				// when the player drifts away and returns on approach.
				if (IsTutorialLootBoxWithinReach())
				{
					ShowTutorialLootBoxOpenHint();
				}
				else
				{
					UiIndicator.Clear(TutorialIndicatorHandle);
				}

				yield return new WaitForSeconds(0.5f);
			}
		}

		/// <summary>
		/// Flashes the loot-all button and points an up arrow at it while the loot window is open
		/// and the step is pending.
		/// </summary>
		private void ShowTutorialLootBoxLootHint()
		{
			bool LootAllHintActive()
			{
				return _activeDefinition.HasValue
					&& _activeDefinition.Value.Completion == TutorialCompletionKind.TutorialLootBoxLootClicked
					&& !TutorialProgress.IsStepComplete(TutorialStepId.TutorialLootBoxLootClicked, _accountId)
					&& LootBoxUI.IsOpen;
			}

			if (!LootBoxUI.IsOpen)
			{
				return;
			}

			if (!LootBoxUI.TryGetLootAllButtonVisuals(out Graphic lootAllGraphic, out RectTransform lootAllCell))
			{
				return;
			}

			UiIndicator.Clear(TutorialIndicatorHandle);
			UiIndicator.ShowFlash(
				TutorialIndicatorHandle,
				new UiIndicatorFlashSpec(
					lootAllGraphic,
					MinerFlashBaseColor,
					MinerFlashHighlightColor,
					7f,
					LootAllHintActive));
			UiIndicator.ShowArrow(
				TutorialIndicatorHandle,
				new UiIndicatorArrowSpec(
					lootAllCell,
					UiIndicatorSide.Bottom,
					MiningLaserArrowOffsetPixels,
					MiningLaserArrowSizePixels,
					MiningLaserArrowColor,
					AngleUpSvg,
					LootAllHintActive));
		}

		private void StartTutorialLootBoxLootHintRoutine()
		{
			StopTutorialLootBoxLootHintRoutine();
			_tutorialLootBoxLootHintRoutine = StartCoroutine(RefreshTutorialLootBoxLootHintRoutine());
		}

		private void StopTutorialLootBoxLootHintRoutine()
		{
			if (_tutorialLootBoxLootHintRoutine == null)
			{
				return;
			}

			StopCoroutine(_tutorialLootBoxLootHintRoutine);
			_tutorialLootBoxLootHintRoutine = null;
		}

		private IEnumerator RefreshTutorialLootBoxLootHintRoutine()
		{
			while (true)
			{
				if (!GameSettings.PlayTutorialEnabled
					|| !_activeDefinition.HasValue
					|| _activeDefinition.Value.Completion != TutorialCompletionKind.TutorialLootBoxLootClicked
					|| TutorialProgress.IsStepComplete(TutorialStepId.TutorialLootBoxLootClicked, _accountId))
				{
					_tutorialLootBoxLootHintRoutine = null;
					yield break;
				}

				ShowTutorialLootBoxLootHint();
				yield return new WaitForSeconds(0.5f);
			}
		}

		private void StopTutorialLootBoxRadarHintRoutine()
		{
			if (_tutorialLootBoxRadarHintRoutine == null)
			{
				return;
			}

			StopCoroutine(_tutorialLootBoxRadarHintRoutine);
			_tutorialLootBoxRadarHintRoutine = null;
		}

		private void StopTutorialLootBoxHintRoutines()
		{
			StopTutorialLootBoxRadarHintRoutine();
			StopTutorialLootBoxApproachHintRoutine();
			StopTutorialLootBoxOpenHintRoutine();
			StopTutorialLootBoxLootHintRoutine();
		}

		/// <summary>
		/// Completes the link step once the link has been clicked and the ship is within 100 m,
		/// closing the location book. A click made while already in range is completed directly by
		/// HandlePracticeTargetLinkClicked.
		/// </summary>
		private void PollPracticeTargetArrival()
		{
			if (!GameSettings.PlayTutorialEnabled || !_activeDefinition.HasValue)
			{
				return;
			}

			if (_activeDefinition.Value.Completion != TutorialCompletionKind.PracticeTargetLinkClicked)
			{
				return;
			}

			if (TutorialProgress.IsStepComplete(TutorialStepId.PracticeTargetLinkClicked, _accountId))
			{
				return;
			}

			if (!_practiceTargetLinkClicked || !IsWithinPracticeTargetRange())
			{
				return;
			}

			StopActiveHint();
			LocationBook.Hide();
			CompleteCurrentStep();
		}

		/// <summary>
		/// Each of the two handlers checks that its own step is active, so at most one of them acts
		/// on a given disengage.
		/// </summary>
		private void OnAutopilotDisengaged(Transform previousTarget)
		{
			HandlePracticeTargetAutopilotDisengaged(previousTarget);
			HandleTutorialAsteroidApproachArrived(previousTarget);
		}

		/// <summary>
		/// Flashes and arrows the store service entry in the toolbox. Both turn off once the store
		/// opens.
		/// </summary>
		private void ShowStoreServiceHint()
		{
			bool StoreServiceHintActive()
			{
				return _activeDefinition.HasValue
					&& _activeDefinition.Value.Completion == TutorialCompletionKind.StoreServiceClicked
					&& ToolboxMenuUI.IsOpen
					&& !StoreUI.IsOpen
					&& !TutorialProgress.IsStepComplete(TutorialStepId.StoreServiceClicked, _accountId);
			}

			if (!ToolboxMenuUI.IsOpen)
			{
				return;
			}

			Graphic storeGraphic = ToolboxMenuUI.StoreServiceFlashGraphic;
			RectTransform storeCell = ToolboxMenuUI.StoreServiceCellRect;
			if (storeGraphic == null || storeCell == null || !storeCell.gameObject.activeInHierarchy)
			{
				return;
			}

			PrepareRadarIconForTintFlash(storeGraphic);
			UiIndicator.Clear(TutorialIndicatorHandle);
			UiIndicator.ShowFlash(
				TutorialIndicatorHandle,
				new UiIndicatorFlashSpec(
					storeGraphic,
					MenuFlashBaseColor,
					MenuFlashHighlightColor,
					7f,
					StoreServiceHintActive));
			UiIndicator.ShowArrow(
				TutorialIndicatorHandle,
				new UiIndicatorArrowSpec(
					storeCell,
					UiIndicatorSide.Bottom,
					14f,
					32f,
					MiningLaserArrowColor,
					AngleUpSvg,
					StoreServiceHintActive));
		}

		/// <summary>
		/// The sell tab loop is stopped, since it would reopen the store this step waits for the
		/// player to open.
		/// </summary>
		private void StartStoreServiceHintRoutine()
		{
			StopStoreServiceHintRoutine();
			StopStoreSellTabHintRoutine();
			_storeServiceHintRoutine = StartCoroutine(RefreshStoreServiceHintRoutine());
		}

		private void StopStoreServiceHintRoutine()
		{
			if (_storeServiceHintRoutine == null)
			{
				return;
			}

			StopCoroutine(_storeServiceHintRoutine);
			_storeServiceHintRoutine = null;
		}

		private IEnumerator RefreshStoreServiceHintRoutine()
		{
			while (true)
			{
				if (!GameSettings.PlayTutorialEnabled
					|| !_activeDefinition.HasValue
					|| _activeDefinition.Value.Completion != TutorialCompletionKind.StoreServiceClicked
					|| TutorialProgress.IsStepComplete(TutorialStepId.StoreServiceClicked, _accountId))
				{
					_storeServiceHintRoutine = null;
					yield break;
				}

				ShowStoreServiceHint();
				yield return new WaitForSeconds(0.5f);
			}
		}

		/// <summary>
		/// Opens the store if needed, then flashes the sell tab from the chrome palette's inactive
		/// tab colour and points a down arrow at it. Both stop once the store is on the sell tab.
		/// </summary>
		private void ShowStoreSellTabHint()
		{
			bool StoreSellTabHintActive()
			{
				return _activeDefinition.HasValue
					&& _activeDefinition.Value.Completion == TutorialCompletionKind.StoreSellTabClicked
					&& StoreUI.IsOpen
					&& !StoreUI.IsOnSellTab
					&& !TutorialProgress.IsStepComplete(TutorialStepId.StoreSellTabClicked, _accountId);
			}

			if (!StoreUI.IsOpen)
			{
				StoreUI.Show();
			}

			Graphic sellTabGraphic = StoreUI.SellTabFlashGraphic;
			RectTransform sellTabButton = StoreUI.SellTabButtonRect;
			if (sellTabGraphic == null || sellTabButton == null || !sellTabButton.gameObject.activeInHierarchy)
			{
				return;
			}

			UiIndicator.Clear(TutorialIndicatorHandle);
			UiIndicator.ShowFlash(
				TutorialIndicatorHandle,
				new UiIndicatorFlashSpec(
					sellTabGraphic,
					Win11WindowChrome.InactiveTabColor,
					StoreSellTabFlashHighlightColor,
					7f,
					StoreSellTabHintActive));
			UiIndicator.ShowArrow(
				TutorialIndicatorHandle,
				new UiIndicatorArrowSpec(
					sellTabButton,
					UiIndicatorSide.Top,
					14f,
					32f,
					MiningLaserArrowColor,
					AngleDownSvg,
					StoreSellTabHintActive));
		}

		private void StartStoreSellTabHintRoutine()
		{
			StopStoreSellTabHintRoutine();
			StopStoreServiceHintRoutine();
			_storeSellTabHintRoutine = StartCoroutine(RefreshStoreSellTabHintRoutine());
		}

		private void StopStoreSellTabHintRoutine()
		{
			if (_storeSellTabHintRoutine == null)
			{
				return;
			}

			StopCoroutine(_storeSellTabHintRoutine);
			_storeSellTabHintRoutine = null;
		}

		/// <summary>
		/// Also completes the step when the store is already on the sell tab, which covers
		/// switching tabs without the click notification. The handle is nulled before completing
		/// because completion stops all hint routines.
		/// </summary>
		private IEnumerator RefreshStoreSellTabHintRoutine()
		{
			while (true)
			{
				if (!GameSettings.PlayTutorialEnabled
					|| !_activeDefinition.HasValue
					|| _activeDefinition.Value.Completion != TutorialCompletionKind.StoreSellTabClicked
					|| TutorialProgress.IsStepComplete(TutorialStepId.StoreSellTabClicked, _accountId))
				{
					_storeSellTabHintRoutine = null;
					yield break;
				}

				if (StoreUI.IsOnSellTab)
				{
					_storeSellTabHintRoutine = null;
					CompleteCurrentStep();
					yield break;
				}

				ShowStoreSellTabHint();
				yield return new WaitForSeconds(0.5f);
			}
		}

		/// <summary>
		/// Asks for the asteroid on every tick, marks its radar cell, and points an arrow at the
		/// cell once the radar has one for it.
		/// </summary>
		private void ShowTutorialAsteroidHint()
		{
			TutorialAsteroidSpawner.TryEnsureSpawned();
			EntityInfo entity = TutorialAsteroidSpawner.GetEntityInfo();
			RadarUI.Instance?.SetTutorialCellHighlight(entity);
			if (entity == null || RadarUI.Instance == null)
			{
				return;
			}

			if (!RadarUI.Instance.TryGetGridCellRectTransform(entity, out RectTransform gridCell))
			{
				return;
			}

			UiIndicator.Clear(TutorialIndicatorHandle);
			UiIndicator.ShowArrow(
				TutorialIndicatorHandle,
				new UiIndicatorArrowSpec(
					gridCell,
					UiIndicatorSide.Left,
					MiningLaserArrowOffsetPixels,
					MiningLaserArrowSizePixels,
					MiningLaserArrowColor,
					AngleRightSvg,
					() => _activeDefinition.HasValue
						&& _activeDefinition.Value.Completion == TutorialCompletionKind.AsteroidSelected
						&& !TutorialProgress.IsStepComplete(TutorialStepId.AsteroidSelected, _accountId)));
		}

		/// <summary>
		/// Loops that could still be running from the radar and mining steps are stopped before
		/// this loop starts.
		/// </summary>
		private void StartTutorialAsteroidHintRoutine()
		{
			StopTutorialAsteroidHintRoutine();
			StopMiningLaserHintRoutine();
			StopRadarHintRoutine();
			StopRadarApproachHintRoutine();
			_tutorialAsteroidHintRoutine = StartCoroutine(RefreshTutorialAsteroidHintRoutine());
		}

		private void StopTutorialAsteroidHintRoutine()
		{
			if (_tutorialAsteroidHintRoutine == null)
			{
				return;
			}

			StopCoroutine(_tutorialAsteroidHintRoutine);
			_tutorialAsteroidHintRoutine = null;
		}

		private IEnumerator RefreshTutorialAsteroidHintRoutine()
		{
			while (true)
			{
				if (!GameSettings.PlayTutorialEnabled
					|| !_activeDefinition.HasValue
					|| _activeDefinition.Value.Completion != TutorialCompletionKind.AsteroidSelected
					|| TutorialProgress.IsStepComplete(TutorialStepId.AsteroidSelected, _accountId))
				{
					_tutorialAsteroidHintRoutine = null;
					yield break;
				}

				ShowTutorialAsteroidHint();
				yield return new WaitForSeconds(0.5f);
			}
		}

		/// <summary>
		/// Only Image graphics with a sprite that FaIconTint says needs a white mask are changed.
		/// The sprite is replaced by its white version, keeping the original if none comes back,
		/// and the colour is set to white, so the flash tint controls the shown colour.
		/// </summary>
		private static void PrepareRadarIconForTintFlash(Graphic graphic)
		{
			if (graphic == null)
			{
				return;
			}

			Image image = graphic as Image;
			if (image == null || image.sprite == null)
			{
				return;
			}

			if (!FaIconTint.NeedsWhiteMask(image.sprite))
			{
				return;
			}

			image.sprite = FaIconTint.GetWhiteSprite(image.sprite, Color.white) ?? image.sprite;
			image.color = Color.white;
		}

		/// <summary>
		/// Counts units of item 18 in the inventory; returns 0 when there is no inventory manager.
		/// </summary>
		private static int GetTutorialStoneCount()
		{
			if (InventoryManager.Instance == null)
			{
				return 0;
			}

			return InventoryManager.Instance.CountItemUnits(18);
		}

		private void BeginTutorialSellStonesStep()
		{
			// Stones can be counted only once the session's inventory has arrived. Until then the
			// step is left unstarted, and OnInventoryUpdatedForTutorial begins it.
			if (string.IsNullOrEmpty(InventoryManager.Instance?.DefaultStorageId))
			{
				// Only the step is cleared and the definition kept, so the next Refresh counts the
				// step as changed and calls BeginActiveStep again.
				_activeStep = null;
				return;
			}

			// A failed check aborts the whole tutorial, so nothing below runs.
			if (!TryValidateTutorialStoneInventoryForSellStep())
			{
				return;
			}

			if (!StoreUI.IsOpen)
			{
				StoreUI.Show();
			}

			_videoPopup?.Show(
				"tutorial/sell_stone",
				TutorialVideoLayout.TopEdge);
			StartTutorialSellStoneWatchRoutine();
		}

		/// <summary>
		/// The step needs at least 10 stones to start; with 9, for example, the tutorial is
		/// aborted.
		/// </summary>
		private bool TryValidateTutorialStoneInventoryForSellStep()
		{
			if (GetTutorialStoneCount() >= 10)
			{
				return true;
			}

			AbortTutorial("Where are the stones? Start over");
			return false;
		}

		/// <summary>
		/// Logs the message, stops the sell watch and hints, hides the video, erases all saved
		/// progress for the account and turns the tutorial off. If the tutorial is later turned on
		/// again, it starts from its first step.
		/// </summary>
		private void AbortTutorial(string message)
		{
			Debug.Log(message);
			StopTutorialSellStoneWatchRoutine();
			StopActiveHint();
			_videoPopup?.Hide();
			TutorialProgress.ClearAll(_accountId);
			GameSettings.SetPlayTutorialEnabled(false);
			CompleteActiveStepCleanup();
		}

		private void StartTutorialSellStoneWatchRoutine()
		{
			StopTutorialSellStoneWatchRoutine();
			_tutorialSellStoneWatchRoutine = StartCoroutine(WatchTutorialSellStoneStepRoutine());
		}

		private void StopTutorialSellStoneWatchRoutine()
		{
			if (_tutorialSellStoneWatchRoutine == null)
			{
				return;
			}

			StopCoroutine(_tutorialSellStoneWatchRoutine);
			_tutorialSellStoneWatchRoutine = null;
		}

		/// <summary>
		/// Re-checks the stone count every 0.25 s, so a sale is noticed even without a
		/// sell-completed notification.
		/// </summary>
		private IEnumerator WatchTutorialSellStoneStepRoutine()
		{
			while (true)
			{
				if (!GameSettings.PlayTutorialEnabled
					|| !_activeDefinition.HasValue
					|| _activeDefinition.Value.Completion != TutorialCompletionKind.TutorialSellStones
					|| TutorialProgress.IsStepComplete(TutorialStepId.TutorialSellStones, _accountId))
				{
					_tutorialSellStoneWatchRoutine = null;
					yield break;
				}

				TryCompleteTutorialSellStonesStep();
				yield return new WaitForSeconds(0.25f);
			}
		}

		private void HandleStoreSellCompleted()
		{
			// Runs the same check as the watch loop, so a reported sale completes the step at once
			// instead of on the next poll.
			TryCompleteTutorialSellStonesStep();
		}

		/// <summary>
		/// Completes once fewer than 10 stones remain. Starting from 10, selling a single stone
		/// leaves 9 and completes; with 12, two stones must be sold.
		/// </summary>
		private void TryCompleteTutorialSellStonesStep()
		{
			if (!GameSettings.PlayTutorialEnabled
				|| !_activeStep.HasValue
				|| !_activeDefinition.HasValue)
			{
				return;
			}

			if (_activeDefinition.Value.Completion != TutorialCompletionKind.TutorialSellStones)
			{
				return;
			}

			if (TutorialProgress.IsStepComplete(TutorialStepId.TutorialSellStones, _accountId))
			{
				return;
			}

			if (GetTutorialStoneCount() >= 10)
			{
				return;
			}

			StopTutorialSellStoneWatchRoutine();
			_videoPopup?.Hide();
			CompleteCurrentStep();
		}

		/// <summary>
		/// The harvested count restarts at 0 each time the collection step begins; the HUD still
		/// shows inventory stones.
		/// </summary>
		private void BeginTutorialStoneCollectionStep()
		{
			_tutorialStonesCollected = 0;
			ShowStoneCollectionHud();
		}

		/// <summary>
		/// Builds the counter once: a translucent black bar 420 by 40 px, anchored to the top
		/// centre and 50 px below the top edge, with raycasts off so clicks reach what is under it.
		/// The text is stretched to fill the bar.
		/// </summary>
		private void EnsureStoneCollectionHud()
		{
			if (_stoneCollectionHudRoot != null)
			{
				return;
			}

			_stoneCollectionHudRoot = new GameObject(
				"TutorialStoneCollectionHud",
				typeof(RectTransform),
				typeof(Image));
			_stoneCollectionHudRoot.transform.SetParent(transform, false);

			RectTransform hudRect = _stoneCollectionHudRoot.GetComponent<RectTransform>();
			hudRect.anchorMin = new Vector2(0.5f, 1f);
			hudRect.anchorMax = new Vector2(0.5f, 1f);
			hudRect.pivot = new Vector2(0.5f, 1f);
			hudRect.anchoredPosition = new Vector2(0f, -50f);
			hudRect.sizeDelta = new Vector2(420f, 40f);

			Image hudImage = _stoneCollectionHudRoot.GetComponent<Image>();
			hudImage.color = new Color(0f, 0f, 0f, 0.58f);
			hudImage.raycastTarget = false;

			_stoneCollectionHudText = ServiceUIHelper.CreateText(
				_stoneCollectionHudRoot.transform,
				"Collect stones 0/10",
				22);
			if (_stoneCollectionHudText != null)
			{
				RectTransform textRect = _stoneCollectionHudText.rectTransform;
				textRect.anchorMin = Vector2.zero;
				textRect.anchorMax = Vector2.one;
				textRect.offsetMin = Vector2.zero;
				textRect.offsetMax = Vector2.zero;
			}
		}

		private void ShowStoneCollectionHud()
		{
			EnsureStoneCollectionHud();
			_stoneCollectionHudRoot.SetActive(true);
			RefreshStoneCollectionHud();
		}

		private void HideStoneCollectionHud()
		{
			if (_stoneCollectionHudRoot != null)
			{
				_stoneCollectionHudRoot.SetActive(false);
			}
		}

		/// <summary>
		/// Does nothing while the HUD is hidden. It shows the larger of inventory stones and
		/// harvested stones, clamped to 0..10: inventory 4 and harvested 6 shows 6/10, and 13
		/// harvested shows 10/10.
		/// </summary>
		private void RefreshStoneCollectionHud()
		{
			if (_stoneCollectionHudRoot == null
				|| !_stoneCollectionHudRoot.activeSelf
				|| _stoneCollectionHudText == null)
			{
				return;
			}

			int count = Mathf.Clamp(
				Mathf.Max(GetTutorialStoneCount(), _tutorialStonesCollected),
				0,
				10);
			_stoneCollectionHudText.text =
				$"Collect stones {count}/{10}";
		}

		/// <summary>
		/// True only during the pending stone collection step with the tutorial on.
		/// </summary>
		private bool IsStoneCollectionStepActive()
		{
			if (!GameSettings.PlayTutorialEnabled || !_activeDefinition.HasValue)
			{
				return false;
			}

			if (_activeDefinition.Value.Completion != TutorialCompletionKind.TutorialStonesCollected)
			{
				return false;
			}

			return !TutorialProgress.IsStepComplete(TutorialStepId.TutorialStonesCollected, _accountId);
		}

		private void OnInventoryUpdatedForTutorial()
		{
			// A step left unstarted until the inventory arrived (the sell step) begins now.
			if (GameSettings.PlayTutorialEnabled && !_activeStep.HasValue)
			{
				Refresh();
				return;
			}

			// Outside the collection step, inventory updates need no tutorial work.
			if (!IsStoneCollectionStepActive())
			{
				return;
			}

			RefreshStoneCollectionHud();
		}

		/// <summary>
		/// Runs once per freeze. It disengages autopilot and clears the ship's override and
		/// braking, then freezes movement and zeroes thrust at once instead of waiting for the next
		/// Update.
		/// </summary>
		private void LockShipForTutorialStoneCollection()
		{
			if (GameSettings.TutorialMovementFrozen)
			{
				return;
			}

			StopLocalShipForTutorial();
			GameSettings.SetTutorialMovementFrozen(true);
			EnforceSpotlightMovementFreeze();
		}

		/// <summary>
		/// Uses the practice-target threshold for the tutorial asteroid as well; it is false when
		/// the asteroid or the ship position is unknown.
		/// </summary>
		private bool IsWithinTutorialAsteroidApproachRange()
		{
			EntityInfo target = TutorialAsteroidSpawner.GetEntityInfo();
			if (target == null || target.transform == null)
			{
				return false;
			}

			if (!TryGetLocalShipWorldPosition(out Vector3 shipPosition))
			{
				return false;
			}

			return Vector3.Distance(shipPosition, target.transform.position) <= PracticeTargetCompleteDistanceMeters;
		}

		/// <summary>
		/// Freezes the ship once it comes within 100 m of the tutorial asteroid during stone
		/// collection. The freeze flag stops this from repeating every frame.
		/// </summary>
		private void PollTutorialAsteroidArrival()
		{
			if (!GameSettings.PlayTutorialEnabled || !_activeDefinition.HasValue)
			{
				return;
			}

			if (_activeDefinition.Value.Completion != TutorialCompletionKind.TutorialStonesCollected)
			{
				return;
			}

			if (TutorialProgress.IsStepComplete(TutorialStepId.TutorialStonesCollected, _accountId))
			{
				return;
			}

			if (GameSettings.TutorialMovementFrozen)
			{
				return;
			}

			if (!IsWithinTutorialAsteroidApproachRange())
			{
				return;
			}

			LockShipForTutorialStoneCollection();
		}

		/// <summary>
		/// Same freeze when autopilot disengages, but only when its previous target was the
		/// tutorial asteroid and the ship is in range.
		/// </summary>
		private void HandleTutorialAsteroidApproachArrived(Transform previousTarget)
		{
			if (!GameSettings.PlayTutorialEnabled || !_activeDefinition.HasValue)
			{
				return;
			}

			if (_activeDefinition.Value.Completion != TutorialCompletionKind.TutorialStonesCollected)
			{
				return;
			}

			if (TutorialProgress.IsStepComplete(TutorialStepId.TutorialStonesCollected, _accountId))
			{
				return;
			}

			if (GameSettings.TutorialMovementFrozen)
			{
				return;
			}

			if (!TutorialAsteroid.IsTutorialTransform(previousTarget))
			{
				return;
			}

			if (!IsWithinTutorialAsteroidApproachRange())
			{
				return;
			}

			LockShipForTutorialStoneCollection();
		}

		/// <summary>
		/// Disengages the local ship's autopilot if present, then clears the controller's override
		/// and braking flags.
		/// </summary>
		private static void StopLocalShipForTutorial()
		{
			Transform localShipRoot = LocalShipUtility.LocalShipRoot;
			if (localShipRoot != null)
			{
				localShipRoot.GetComponent<ShipAutopilot>()?.Disengage(true);
			}

			ShipController localController = LocalShipUtility.ResolveLocalShipController();
			if (localController == null)
			{
				return;
			}

			localController.InputOverride = false;
			localController.AutopilotBraking = false;
		}

		/// <summary>
		/// Clears all tutorial indicators, lifts the movement freeze, stops every hint and watch
		/// coroutine and clears the radar's tutorial highlight and priority. It does not touch the
		/// video popup, the stone HUD or the post-thrust delay; CompleteActiveStepCleanup covers
		/// the first two.
		/// </summary>
		private void StopActiveHint()
		{
			UiIndicator.Clear(TutorialIndicatorHandle);
			GameSettings.SetTutorialMovementFrozen(false);
			StopTutorialAsteroidHintRoutine();
			StopMiningLaserHintRoutine();
			StopRadarHintRoutine();
			StopRadarApproachHintRoutine();
			StopMenuHintRoutine();
			StopLocationBookHintRoutine();
			StopPlatformLinkHintRoutine();
			StopStoreServiceHintRoutine();
			StopStoreSellTabHintRoutine();
			StopTutorialSellStoneWatchRoutine();
			StopPracticeTargetHintRoutine();
			StopPracticeTargetRadarHintRoutine();
			StopPracticeTargetBlasterHintRoutine();
			StopPracticeTargetDestroyWatchRoutine();
			StopTutorialLootBoxHintRoutines();
			RadarUI.Instance?.ClearTutorialCellHighlight();
			RadarUI.Instance?.ClearTutorialGridPriorityEntity();
		}

		/// <summary>
		/// While frozen, it zeroes thrust and cruise speed whenever either is not already near
		/// zero. The touch thrust HUD is resynced only when something changed, so a frozen idle
		/// ship costs no HUD work.
		/// </summary>
		private void EnforceSpotlightMovementFreeze()
		{
			if (!GameSettings.TutorialMovementFrozen)
			{
				return;
			}

			bool changed = false;
			if (!Mathf.Approximately(GameSettings.ThrustPercent, 0f))
			{
				GameSettings.SetThrustPercent(0f);
				changed = true;
			}

			if (!Mathf.Approximately(GameSettings.CruiseSpeedPercent, 0f))
			{
				GameSettings.SetCruiseSpeedPercent(0f);
				changed = true;
			}

			if (changed)
			{
				TouchThrustHud.Instance?.SyncFromSettings();
			}
		}

		/// <summary>
		/// Completes the toolbox step. For the radar and mining-laser steps it re-applies the hint,
		/// since their targets only exist once the toolbox is open.
		/// </summary>
		private void HandleToolboxOpened()
		{
			if (!GameSettings.PlayTutorialEnabled || !_activeStep.HasValue || !_activeDefinition.HasValue)
			{
				return;
			}

			TutorialStepDefinition definition = _activeDefinition.Value;
			if (TutorialProgress.IsStepComplete(definition.StepId, _accountId))
			{
				return;
			}

			if (definition.Completion == TutorialCompletionKind.ToolboxOpened)
			{
				StopActiveHint();
				CompleteCurrentStep();
				return;
			}

			if (definition.Completion == TutorialCompletionKind.RadarTapped)
			{
				ApplyHint(definition);
			}

			if (definition.Completion == TutorialCompletionKind.MiningLaserClicked)
			{
				ApplyHint(definition);
			}
		}

		/// <summary>
		/// Docks the radar when the toolbox closes, except during steps that rely on an expanded
		/// radar or on a menu reached from the toolbox.
		/// </summary>
		private void HandleToolboxClosed()
		{
			if (!GameSettings.PlayTutorialEnabled || !_activeDefinition.HasValue)
			{
				return;
			}

			if (_activeDefinition.Value.Completion == TutorialCompletionKind.RadarApproachClicked
				|| _activeDefinition.Value.Completion == TutorialCompletionKind.TutorialStonesCollected
				|| _activeDefinition.Value.Completion == TutorialCompletionKind.PracticeTargetRadarSelected
				|| _activeDefinition.Value.Completion == TutorialCompletionKind.PracticeTargetBlasterClicked
				|| _activeDefinition.Value.Completion == TutorialCompletionKind.PracticeTargetDestroyed
				|| _activeDefinition.Value.Completion == TutorialCompletionKind.TutorialLootBoxRadarSelected
				|| _activeDefinition.Value.Completion == TutorialCompletionKind.TutorialLootBoxApproachClicked
				|| _activeDefinition.Value.Completion == TutorialCompletionKind.TutorialLootBoxOpened
				|| _activeDefinition.Value.Completion == TutorialCompletionKind.TutorialLootBoxLootClicked)
			{
				return;
			}

			if (_activeDefinition.Value.Completion == TutorialCompletionKind.MenuTapped
				|| _activeDefinition.Value.Completion == TutorialCompletionKind.LocationBookOpened
				|| _activeDefinition.Value.Completion == TutorialCompletionKind.StoreServiceClicked)
			{
				return;
			}

			DockRadarForTutorial();
		}

		private static void EnsureToolboxAndRadarClosedForTutorial()
		{
			if (ToolboxMenuUI.IsOpen)
			{
				ToolboxMenuUI.Close();
			}

			DockRadarForTutorial();
		}

		/// <summary>
		/// Creates the radar if needed and docks it only when it is expanded.
		/// </summary>
		private static void DockRadarForTutorial()
		{
			RadarUI.EnsureExists();
			if (RadarUI.Instance != null && RadarUI.Instance.IsExpanded)
			{
				RadarUI.Instance.DockToToolbox();
			}
		}

		/// <summary>
		/// Re-resolves the account and, when no step is active (as in the unstarted sell step),
		/// refreshes to pick one up. It completes only when the active step is the radar tap.
		/// </summary>
		private void HandleRadarTappedFromToolbox()
		{
			if (!GameSettings.PlayTutorialEnabled)
			{
				return;
			}

			_accountId = TutorialProgress.ResolveAccountKey();
			if (TutorialProgress.IsStepComplete(TutorialStepId.RadarTapped, _accountId))
			{
				return;
			}

			if (!_activeStep.HasValue || !_activeDefinition.HasValue)
			{
				Refresh();
			}

			if (!_activeDefinition.HasValue || _activeDefinition.Value.Completion != TutorialCompletionKind.RadarTapped)
			{
				return;
			}

			CompleteCurrentStep();
		}

		/// <summary>
		/// When the asteroid's visual becomes available during its step, the radar is expanded and
		/// the hint re-shown at once, without waiting for the loop's next tick.
		/// </summary>
		private void HandleTutorialAsteroidVisualReady()
		{
			if (!GameSettings.PlayTutorialEnabled || !_activeDefinition.HasValue)
			{
				return;
			}

			if (_activeDefinition.Value.Completion != TutorialCompletionKind.AsteroidSelected)
			{
				return;
			}

			if (TutorialProgress.IsStepComplete(TutorialStepId.AsteroidSelected, _accountId))
			{
				return;
			}

			RadarUI.Instance?.EnsureExpandedForTutorial();
			ShowTutorialAsteroidHint();
		}

		/// <summary>
		/// Handles three step kinds. For the practice target step it records the locked target's id
		/// for later steps. For the loot box step it requires a loot box, and the tracked one if an
		/// id is known. For the asteroid step it accepts the tutorial asteroid transform or an
		/// entity whose id parses to asteroid client id 501.
		/// </summary>
		private void HandleRadarTargetLocked(Transform target)
		{
			if (!GameSettings.PlayTutorialEnabled || !_activeStep.HasValue || !_activeDefinition.HasValue)
			{
				return;
			}

			TutorialStepDefinition definition = _activeDefinition.Value;
			if (TutorialProgress.IsStepComplete(definition.StepId, _accountId))
			{
				return;
			}

			if (definition.Completion == TutorialCompletionKind.PracticeTargetRadarSelected)
			{
				if (!TutorialPracticeTarget.IsPracticeTargetTransform(target))
				{
					return;
				}

				_tutorialPracticeTargetEntityId = EntityInfo.ResolveTargetEntityId(target);
				CompleteCurrentStep();
				return;
			}

			if (definition.Completion == TutorialCompletionKind.TutorialLootBoxRadarSelected)
			{
				if (!TutorialLootBox.IsLootBoxTransform(target))
				{
					return;
				}

				if (_tutorialLootBoxEntityId > 0
					&& !TutorialLootBox.IsTrackedLootBoxTransform(target, _tutorialLootBoxEntityId))
				{
					return;
				}

				_tutorialLootBoxEntityId = EntityInfo.ResolveTargetEntityId(target);
				StopActiveHint();
				CompleteCurrentStep();
				return;
			}

			if (definition.Completion != TutorialCompletionKind.AsteroidSelected)
			{
				return;
			}

			if (!TutorialAsteroid.IsTutorialTransform(target))
			{
				// A target that is not the tutorial transform still counts when its entity id
				// parses to asteroid client id 501.
				int entityId = CombatTargeting.ResolveEntityId(target);
				if (!VelteDor.Shared.Combat.AsteroidEntityIds.TryParseEntityId(entityId, out int asteroidClientId)
					|| asteroidClientId != 501)
				{
					return;
				}
			}

			CompleteCurrentStep();
		}

		/// <summary>
		/// Completes either approach step. The loot box variant clears its hints first; the radar
		/// approach variant leaves that to CompleteCurrentStep's cleanup.
		/// </summary>
		private void HandleRadarApproachClicked()
		{
			if (!GameSettings.PlayTutorialEnabled || !_activeStep.HasValue || !_activeDefinition.HasValue)
			{
				return;
			}

			TutorialStepDefinition definition = _activeDefinition.Value;
			if (TutorialProgress.IsStepComplete(definition.StepId, _accountId))
			{
				return;
			}

			if (definition.Completion == TutorialCompletionKind.TutorialLootBoxApproachClicked)
			{
				StopActiveHint();
				CompleteCurrentStep();
				return;
			}

			if (definition.Completion != TutorialCompletionKind.RadarApproachClicked)
			{
				return;
			}

			CompleteCurrentStep();
		}

		/// <summary>
		/// False until a loot box id is tracked, so the open hint and the loot button flash wait
		/// for tracking.
		/// </summary>
		private bool IsTutorialLootBoxWithinReach()
		{
			return _tutorialLootBoxEntityId > 0
				&& TutorialLootBox.IsWithinLootReach(_tutorialLootBoxEntityId);
		}

		/// <summary>
		/// With a tracked id, only that box counts; with none tracked, any opened box completes the
		/// step.
		/// </summary>
		private void HandleTutorialLootBoxOpened(int entityId)
		{
			if (!GameSettings.PlayTutorialEnabled || !_activeStep.HasValue || !_activeDefinition.HasValue)
			{
				return;
			}

			if (_activeDefinition.Value.Completion != TutorialCompletionKind.TutorialLootBoxOpened)
			{
				return;
			}

			if (TutorialProgress.IsStepComplete(TutorialStepId.TutorialLootBoxOpened, _accountId))
			{
				return;
			}

			if (_tutorialLootBoxEntityId > 0 && entityId != _tutorialLootBoxEntityId)
			{
				return;
			}

			StopActiveHint();
			CompleteCurrentStep();
		}

		private void HandleLootAllClicked()
		{
			if (!GameSettings.PlayTutorialEnabled || !_activeStep.HasValue || !_activeDefinition.HasValue)
			{
				return;
			}

			if (_activeDefinition.Value.Completion != TutorialCompletionKind.TutorialLootBoxLootClicked)
			{
				return;
			}

			if (TutorialProgress.IsStepComplete(TutorialStepId.TutorialLootBoxLootClicked, _accountId))
			{
				return;
			}

			StopActiveHint();
			CompleteCurrentStep();
		}

		/// <summary>
		/// Marks earlier steps complete when a later step is already recorded, so Refresh does not
		/// go back to them. If LocationBookOpened is recorded and MenuTapped is not, MenuTapped
		/// gets marked, and the next check then marks stone collection as well.
		/// </summary>
		private static void MigrateTutorialProgressIfNeeded()
		{
			string accountId = TutorialProgress.ResolveAccountKey();
			if (!TutorialProgress.IsStepComplete(TutorialStepId.MenuTapped, accountId)
				&& TutorialProgress.IsStepComplete(TutorialStepId.LocationBookOpened, accountId))
			{
				TutorialProgress.MarkStepComplete(TutorialStepId.MenuTapped, accountId);
			}

			// Stone collection is only backfilled when it isn't marked yet. The sell-stones
			// backfill below runs regardless.
			if (!TutorialProgress.IsStepComplete(TutorialStepId.TutorialStonesCollected, accountId)
				&& (TutorialProgress.IsStepComplete(TutorialStepId.LocationBookOpened, accountId)
					|| TutorialProgress.IsStepComplete(TutorialStepId.MenuTapped, accountId)))
			{
				TutorialProgress.MarkStepComplete(TutorialStepId.TutorialStonesCollected, accountId);
			}

			if (TutorialProgress.IsStepComplete(TutorialStepId.PracticeTargetLinkClicked, accountId)
				&& !TutorialProgress.IsStepComplete(TutorialStepId.TutorialSellStones, accountId))
			{
				TutorialProgress.MarkStepComplete(TutorialStepId.TutorialSellStones, accountId);
			}
		}

		/// <summary>
		/// Counts stones from harvest hits on asteroid client id 501 during the collection step. A
		/// destroyed target completes the step at once; otherwise each hit adds its rounded damage,
		/// at least 1, and the step completes at 10.
		/// </summary>
		private void HandleTutorialHarvest(ShipActionResult result)
		{
			if (!GameSettings.PlayTutorialEnabled || !_activeStep.HasValue || !_activeDefinition.HasValue)
			{
				return;
			}

			TutorialStepDefinition definition = _activeDefinition.Value;
			if (definition.Completion != TutorialCompletionKind.TutorialStonesCollected)
			{
				return;
			}

			if (TutorialProgress.IsStepComplete(definition.StepId, _accountId))
			{
				return;
			}

			if (result == null || !result.HasHarvestHit)
			{
				return;
			}

			if (!VelteDor.Shared.Combat.AsteroidEntityIds.TryParseEntityId(
					result.TargetEntityId,
					out int asteroidClientId)
				|| asteroidClientId != 501)
			{
				return;
			}

			if (result.TargetDestroyed)
			{
				StopActiveHint();
				CompleteCurrentStep();
				return;
			}

			// Damage 2.6 adds 3 and damage 0.2 adds 1, so every hit moves the counter forward.
			int stoneAmount = Mathf.Max(1, Mathf.RoundToInt(result.DamageDealt));
			_tutorialStonesCollected += stoneAmount;
			RefreshStoneCollectionHud();
			if (_tutorialStonesCollected
				< 10)
			{
				return;
			}

			StopActiveHint();
			CompleteCurrentStep();
		}

		/// <summary>Depleted asteroid observed on the client — finish step even if the harvest ack was not processed.</summary>
		public static void NotifyTutorialAsteroidDepleted()
		{
			_instance?.HandleTutorialAsteroidDepleted();
		}

		/// <summary>
		/// Completes the collection step when the asteroid is depleted, whatever the count reached.
		/// </summary>
		private void HandleTutorialAsteroidDepleted()
		{
			if (!GameSettings.PlayTutorialEnabled || !_activeStep.HasValue || !_activeDefinition.HasValue)
			{
				return;
			}

			if (_activeDefinition.Value.Completion != TutorialCompletionKind.TutorialStonesCollected)
			{
				return;
			}

			if (TutorialProgress.IsStepComplete(
				TutorialStepId.TutorialStonesCollected,
				_accountId))
			{
				return;
			}

			StopActiveHint();
			CompleteCurrentStep();
		}

		/// <summary>
		/// Like the radar tap handler, it re-resolves the account and refreshes when no step is
		/// active before checking that the menu step is the one pending.
		/// </summary>
		private void HandleMenuOpenedFromToolbox()
		{
			if (!GameSettings.PlayTutorialEnabled)
			{
				return;
			}

			_accountId = TutorialProgress.ResolveAccountKey();
			if (TutorialProgress.IsStepComplete(TutorialStepId.MenuTapped, _accountId))
			{
				return;
			}

			if (!_activeStep.HasValue || !_activeDefinition.HasValue)
			{
				Refresh();
			}

			if (!_activeDefinition.HasValue || _activeDefinition.Value.Completion != TutorialCompletionKind.MenuTapped)
			{
				return;
			}

			StopActiveHint();
			CompleteCurrentStep();
		}

		/// <summary>
		/// Completes only when the location book step is the active one and not yet recorded.
		/// </summary>
		private void HandleLocationBookOpenedFromMenu()
		{
			if (!GameSettings.PlayTutorialEnabled || !_activeStep.HasValue || !_activeDefinition.HasValue)
			{
				return;
			}

			TutorialStepDefinition definition = _activeDefinition.Value;
			if (definition.Completion != TutorialCompletionKind.LocationBookOpened)
			{
				return;
			}

			if (TutorialProgress.IsStepComplete(definition.StepId, _accountId))
			{
				return;
			}

			CompleteCurrentStep();
		}

		/// <summary>
		/// Only a click on the location named Platform, in any letter case, completes this step.
		/// </summary>
		private void HandlePlatformLinkClicked(string locationName)
		{
			if (!GameSettings.PlayTutorialEnabled || !_activeStep.HasValue || !_activeDefinition.HasValue)
			{
				return;
			}

			TutorialStepDefinition definition = _activeDefinition.Value;
			if (definition.Completion != TutorialCompletionKind.PlatformLinkClicked)
			{
				return;
			}

			if (TutorialProgress.IsStepComplete(definition.StepId, _accountId))
			{
				return;
			}

			if (!string.Equals(locationName, "Platform", System.StringComparison.OrdinalIgnoreCase))
			{
				return;
			}

			CompleteCurrentStep();
		}

		/// <summary>
		/// Accepts only the Practice Target link, in any letter case. It marks the link as clicked
		/// and navigation as started, clears the hint and hides the book. If the ship is already
		/// within 100 m it completes here; otherwise PollPracticeTargetArrival completes on
		/// arrival.
		/// </summary>
		private void HandlePracticeTargetLinkClicked(string locationName)
		{
			if (!GameSettings.PlayTutorialEnabled || !_activeStep.HasValue || !_activeDefinition.HasValue)
			{
				return;
			}

			TutorialStepDefinition definition = _activeDefinition.Value;
			if (definition.Completion != TutorialCompletionKind.PracticeTargetLinkClicked)
			{
				return;
			}

			if (TutorialProgress.IsStepComplete(definition.StepId, _accountId))
			{
				return;
			}

			if (!string.Equals(locationName, "Practice Target", System.StringComparison.OrdinalIgnoreCase))
			{
				return;
			}

			_practiceTargetLinkClicked = true;
			_practiceTargetNavigating = true;
			UiIndicator.Clear(TutorialIndicatorHandle);
			StopPracticeTargetHintRoutine();
			LocationBook.Hide();

			if (IsWithinPracticeTargetRange())
			{
				StopActiveHint();
				CompleteCurrentStep();
			}
		}

		/// <summary>
		/// When autopilot toward the practice target stops outside 100 m, navigation is marked
		/// over. The location book and its link hint come back, so the player can start travelling
		/// again.
		/// </summary>
		private void HandlePracticeTargetAutopilotDisengaged(Transform previousTarget)
		{
			if (!GameSettings.PlayTutorialEnabled || !_activeDefinition.HasValue)
			{
				return;
			}

			if (_activeDefinition.Value.Completion != TutorialCompletionKind.PracticeTargetLinkClicked)
			{
				return;
			}

			if (TutorialProgress.IsStepComplete(TutorialStepId.PracticeTargetLinkClicked, _accountId))
			{
				return;
			}

			if (!_practiceTargetLinkClicked || !_practiceTargetNavigating)
			{
				return;
			}

			if (!LocationBook.IsPracticeTargetNavigationTarget(previousTarget))
			{
				return;
			}

			if (IsWithinPracticeTargetRange())
			{
				return;
			}

			_practiceTargetNavigating = false;
			LocationBook.Show();
			StartPracticeTargetHintRoutine();
		}

		/// <summary>
		/// Same refresh-then-check pattern as the menu and radar handlers, for the store service
		/// click.
		/// </summary>
		private void HandleStoreServiceClicked()
		{
			if (!GameSettings.PlayTutorialEnabled)
			{
				return;
			}

			_accountId = TutorialProgress.ResolveAccountKey();
			if (TutorialProgress.IsStepComplete(TutorialStepId.StoreServiceClicked, _accountId))
			{
				return;
			}

			if (!_activeStep.HasValue || !_activeDefinition.HasValue)
			{
				Refresh();
			}

			if (!_activeDefinition.HasValue
				|| _activeDefinition.Value.Completion != TutorialCompletionKind.StoreServiceClicked)
			{
				return;
			}

			StopActiveHint();
			CompleteCurrentStep();
		}

		/// <summary>
		/// Completes the sell tab step; the sell tab loop can also complete it when it sees the tab
		/// active.
		/// </summary>
		private void HandleStoreSellTabClicked()
		{
			if (!GameSettings.PlayTutorialEnabled || !_activeStep.HasValue || !_activeDefinition.HasValue)
			{
				return;
			}

			TutorialStepDefinition definition = _activeDefinition.Value;
			if (definition.Completion != TutorialCompletionKind.StoreSellTabClicked)
			{
				return;
			}

			if (TutorialProgress.IsStepComplete(definition.StepId, _accountId))
			{
				return;
			}

			StopActiveHint();
			CompleteCurrentStep();
		}

		/// <summary>
		/// Accepts only mining module icons. The weapon is toggled on only when the engagement
		/// controller can engage that module, but the step completes either way and the method
		/// returns true.
		/// </summary>
		private bool HandleMiningLaserClick(ToolboxSkillIcon icon)
		{
			if (!GameSettings.PlayTutorialEnabled || !_activeStep.HasValue || !_activeDefinition.HasValue)
			{
				return false;
			}

			TutorialStepDefinition definition = _activeDefinition.Value;
			if (definition.Completion != TutorialCompletionKind.MiningLaserClicked)
			{
				return false;
			}

			if (TutorialProgress.IsStepComplete(definition.StepId, _accountId))
			{
				return false;
			}

			if (icon == null || !MiningModuleUtility.IsMiningModuleName(icon.ModuleName))
			{
				return false;
			}

			WeaponEngagementController engagement = ToolboxSkillIcon.ResolveWeaponEngagement();
			if (engagement != null && engagement.IsEngageableModule(icon.ModuleName))
			{
				icon.SetCombatActive(true);
				engagement.OnWeaponToggled(icon, true);
			}
			CompleteCurrentStep();
			return true;
		}

		/// <summary>
		/// Accepts only the icon whose module name matches the installed blaster, in any letter
		/// case, then toggles and completes like the mining laser handler.
		/// </summary>
		private bool HandleBlasterClick(ToolboxSkillIcon icon)
		{
			if (!GameSettings.PlayTutorialEnabled || !_activeStep.HasValue || !_activeDefinition.HasValue)
			{
				return false;
			}

			TutorialStepDefinition definition = _activeDefinition.Value;
			if (definition.Completion != TutorialCompletionKind.PracticeTargetBlasterClicked)
			{
				return false;
			}

			if (TutorialProgress.IsStepComplete(definition.StepId, _accountId))
			{
				return false;
			}

			if (icon == null || string.IsNullOrEmpty(icon.ModuleName))
			{
				return false;
			}

			string blasterName = ResolveInstalledBlasterModuleName();
			if (string.IsNullOrEmpty(blasterName)
				|| !string.Equals(icon.ModuleName, blasterName, System.StringComparison.OrdinalIgnoreCase))
			{
				return false;
			}

			WeaponEngagementController engagement = ToolboxSkillIcon.ResolveWeaponEngagement();
			if (engagement != null && engagement.IsEngageableModule(icon.ModuleName))
			{
				icon.SetCombatActive(true);
				engagement.OnWeaponToggled(icon, true);
			}
			CompleteCurrentStep();
			return true;
		}

		/// <summary>
		/// Records the step and cleans it up. If every step is now recorded, the tutorial is
		/// switched off. After ThrusterCruise it starts a timed pause before the next step. After
		/// RadarTapped it docks the radar and closes the toolbox before refreshing. Otherwise
		/// Refresh moves to the next incomplete step at once.
		/// </summary>
		private void CompleteCurrentStep()
		{
			if (!_activeStep.HasValue)
			{
				return;
			}

			TutorialStepId completedStep = _activeStep.Value;
			TutorialProgress.MarkStepComplete(completedStep, _accountId);
			CompleteActiveStepCleanup();

			if (TutorialCatalog.AreAllStepsComplete(_accountId))
			{
				GameSettings.SetPlayTutorialEnabled(false);
				return;
			}

			if (completedStep == TutorialStepId.ThrusterCruise)
			{
				StopDelayedStepRefresh();
				DockRadarForTutorial();
				_toolboxSpotlightDelayPending = true;
				_delayedStepRefreshRoutine = StartCoroutine(DelayedRefreshAfterThrustStep());
				return;
			}

			if (completedStep == TutorialStepId.RadarTapped)
			{
				DockRadarForTutorial();
				if (ToolboxMenuUI.IsOpen)
				{
					ToolboxMenuUI.Close();
				}
			}

			Refresh();
		}

		/// <summary>
		/// The pending flag is cleared only when a delay coroutine was actually running.
		/// </summary>
		private void StopDelayedStepRefresh()
		{
			if (_delayedStepRefreshRoutine == null)
			{
				return;
			}

			StopCoroutine(_delayedStepRefreshRoutine);
			_delayedStepRefreshRoutine = null;
			_toolboxSpotlightDelayPending = false;
		}

		/// <summary>
		/// Docks the radar every 0.25 s of real time for 5 s, 20 ticks, so the docking holds
		/// whatever the time scale is. It then clears the pending state and refreshes, unless the
		/// tutorial was turned off meanwhile.
		/// </summary>
		private IEnumerator DelayedRefreshAfterThrustStep()
		{
			for (float elapsed = 0f; elapsed < ToolboxSpotlightDelaySeconds; elapsed += 0.25f)
			{
				DockRadarForTutorial();
				yield return new WaitForSecondsRealtime(0.25f);
			}

			_delayedStepRefreshRoutine = null;
			_toolboxSpotlightDelayPending = false;
			if (!GameSettings.PlayTutorialEnabled)
			{
				yield break;
			}

			Refresh();
		}

		/// <summary>
		/// Counts the player as in game after a spawn notification, or when an object tagged Player
		/// exists.
		/// </summary>
		private bool IsPlayerInGame()
		{
			return _playerSpawnedThisSession || GameObject.FindGameObjectWithTag("Player") != null;
		}

		/// <summary>
		/// Clears hints, the stone HUD, the video, the active step and the key flags. The practice
		/// target and loot box ids are kept, so a later step can use an id recorded by an earlier
		/// one.
		/// </summary>
		private void CompleteActiveStepCleanup()
		{
			StopActiveHint();
			HideStoneCollectionHud();
			_videoPopup?.Hide();
			_activeStep = null;
			_activeDefinition = null;
			_movementKeysUsed = MovementKeyFlags.None;
			_movementVideoShown = false;
			_thrustKeysUsed = ThrustKeyFlags.None;
		}

		/// <summary>
		/// Bit per rotation key; All is 63, reached only when all six bits are set.
		/// </summary>
		[System.Flags]
		private enum MovementKeyFlags
		{
			None = 0,
			RollLeft = 1 << 0,
			RollRight = 1 << 1,
			PitchUp = 1 << 2,
			PitchDown = 1 << 3,
			YawLeft = 1 << 4,
			YawRight = 1 << 5,
			All = RollLeft | RollRight | PitchUp | PitchDown | YawLeft | YawRight
		}

		/// <summary>
		/// Bit per thrust key; All is 3, reached only when both keys have been pressed.
		/// </summary>
		[System.Flags]
		private enum ThrustKeyFlags
		{
			None = 0,
			Increase = 1 << 0,
			Decrease = 1 << 1,
			All = Increase | Decrease
		}
	}
}
