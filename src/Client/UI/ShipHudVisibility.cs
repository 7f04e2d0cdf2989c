/*
 * Decides whether the ship HUD should show by combining a session check (a valid non-login scene,
 * an active account, and a connected client with a nonzero player id) with a player-set hide flag.
 * It applies the result to UI roots through CanvasGroup alpha and input flags. SetUserHidden is
 * the only path that changes the flag: on hide it closes overlay windows, and on unhide it
 * rebuilds the gameplay HUD. Refresh then pushes the state to each HUD component, and
 * UserHiddenChanged fires last. Refresh also relies on account-change and scene-load hooks,
 * registered once, so later scene loads and account switches re-run it automatically.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;
using VelteDor.Client.Auth;
using VelteDor.Client.Gameplay;
using VelteDor.Client.Networking;
using VelteDor.Client.Services.Hangar;
using VelteDor.Client.Services.Crafting;
using VelteDor.Client.Services.Store;
using VelteDor.Client.Services.Trading;

namespace VelteDor.Client.UI
{
    /// <summary>Tracks player-requested GUI hide.</summary>
    public static class ShipHudVisibility
    {
        /// <summary>
        /// Guards RegisterHooks so the two lambdas subscribe only once, even though Refresh calls
        /// RegisterHooks on every run.
        /// </summary>
        static bool _hooksRegistered;
        /// <summary>
        /// Static and written only by SetUserHidden, so a player hide survives scene loads and
        /// account changes until it is explicitly cleared.
        /// </summary>
        static bool _userHidden;

        public static bool IsUserHidden => _userHidden;

        public static event Action UserHiddenChanged;

        public static bool IsSessionActive()
        {
            Scene activeScene = SceneManager.GetActiveScene();
            // Any scene whose name contains "Login" in any letter case, such as "LoginScene",
            // counts as no session even when a client is connected.
            if (!activeScene.IsValid() || activeScene.name.IndexOf("Login", StringComparison.OrdinalIgnoreCase) >= 0)
                return false;
            if (!TokenStorage.HasActiveAccount)
                return false;

            NetClient client = NetClient.Instance;
            // All three must hold, so a client that is still connecting or has PlayerId 0 means no
            // session.
            return client != null
                && client.PlayerId != 0
                && client.State == NetClient.ConnectionState.Connected;
        }

        /// <summary>HUD should be visible for the current session and not hidden by the player.</summary>
        public static bool ShouldRender() => IsSessionActive() && !_userHidden;

        /// <summary>Combat stats are suppressed in hangar (screenshot) mode.</summary>
        public static bool ShouldShowCombatHud() => ShouldRender() && !IsHangarOrInspectMode();

        /// <summary>Backward-compatible alias for <see cref="ShouldRender"/>.</summary>
        public static bool ShouldShow() => ShouldRender();

        /// <summary>
        /// Any one of three signals is enough: the hangar UI is open, the camera is hangar-locked
        /// or inspecting, or the local ship has HangarMode set.
        /// </summary>
        public static bool IsHangarOrInspectMode()
        {
            if (HangarUI.IsOpen)
                return true;

            var camera = ShipCamera.Active;
            // When no active camera is registered, falls back to a scene-wide search.
            if (camera == null)
                camera = UnityEngine.Object.FindAnyObjectByType<ShipCamera>();
            if (camera != null && (camera.IsHangarCameraLocked || camera.IsInspectionMode))
                return true;

            var ship = LocalShipUtility.ResolveLocalShipController();
            return ship != null && ship.HangarMode;
        }

        /// <summary>
        /// Without a session the root is deactivated outright. With a session it stays active and
        /// is hidden through alpha 0 and disabled raycasts and interaction, so its components keep
        /// running while invisible.
        /// </summary>
        public static void ApplyRenderVisible(GameObject root, bool renderVisible)
        {
            if (root == null)
                return;

            if (!IsSessionActive())
            {
                root.SetActive(false);
                return;
            }

            // Reactivates a root that an earlier no-session call turned off.
            if (!root.activeSelf)
                root.SetActive(true);

            var group = root.GetComponent<CanvasGroup>();
            if (group == null)
                group = root.AddComponent<CanvasGroup>();

            group.alpha = renderVisible ? 1f : 0f;
            group.blocksRaycasts = renderVisible;
            group.interactable = renderVisible;
        }

        /// <summary>
        /// SubsystemRegistration runs before the first scene loads, so the hooks are in place
        /// before any sceneLoaded event fires.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void RegisterHooks()
        {
            if (_hooksRegistered)
                return;

            _hooksRegistered = true;
            // Both handlers ignore their arguments and simply rerun Refresh.
            TokenStorage.ActiveAccountChanged += (_, _) => Refresh();
            SceneManager.sceneLoaded += (_, _) => Refresh();
        }

        /// <summary>Toggle GUI-only hide.</summary>
        public static void ToggleUserHidden()
        {
            SetUserHidden(!_userHidden);
        }

        public static void SetUserHidden(bool hidden)
        {
            // A call with the current value returns here, so no refresh runs and no event fires.
            if (_userHidden == hidden)
                return;

            _userHidden = hidden;
            // Hiding closes every overlay window. Unhiding rebuilds the gameplay HUD only when a
            // session is active, and it does not reopen those windows.
            if (hidden)
                DismissOverlayWindowsForGuiHide();
            else if (IsSessionActive())
                GameHUD.Instance.EnsureGameplayHud();

            // Focus is cleared on both hide and unhide, before the HUD components are refreshed.
            UiInputBlocker.ClearUiFocus();
            Refresh();
            // Fires after Refresh, so subscribers see HUD components that are already updated.
            UserHiddenChanged?.Invoke();
        }

        /// <summary>
        /// Hides all overlay action bars and modals in a single pass. Does not reopen any module UI.
        /// </summary>
        static void DismissOverlayWindowsForGuiHide()
        {
            GameSettingsUI.Hide();
            GameMenuUI.Hide();
            HangarUI.Hide();
            StorageUI.Hide();
            CraftingUI.Hide();
            StoreUI.Hide();
            MyShipUI.Hide();
            LocationBook.Hide();
            FeedbackUI.Hide();
            TradingUI.Hide();
            ToolboxMenuUI.Close();
        }

        /// <summary>Clears GUI-only hide. Does not reopen module action bars.</summary>
        public static void ResetUserHidden()
        {
            SetUserHidden(false);
        }

        /// <summary>
        /// With the hangar UI closed, undoes any leftover camera hangar lock and ship HangarMode,
        /// so IsHangarOrInspectMode stops reporting the hangar. Inspection mode is left alone.
        /// </summary>
        static void ClearStaleHangarPresentationIfNeeded()
        {
            if (HangarUI.IsOpen)
                return;

            var camera = ShipCamera.Active;
            if (camera != null && camera.IsHangarCameraLocked)
                camera.ExitHangarCameraMode();

            var ship = LocalShipUtility.ResolveLocalShipController();
            if (ship != null && ship.HangarMode)
                ship.HangarMode = false;
        }

        /// <summary>Recompute visibility from session state and user hide flags.</summary>
        public static void Refresh()
        {
            // Safe to call every time; the flag makes every call after the first a no-op.
            RegisterHooks();
            ClearStaleHangarPresentationIfNeeded();
            // The gameplay HUD and the first-run layout defaults are set up only during a session.
            // The visibility calls below run regardless, and each component decides for itself.
            if (IsSessionActive())
            {
                GameHUD.Instance.EnsureGameplayHud();
                GuiLayoutReset.ApplyDefaultsIfFirstRun();
            }

            TouchThrustHud.Instance?.ApplyVisibility();
            EnergyHudBootstrap.Instance?.ApplyVisibility();
            ShipSpeedHud.Instance?.ApplyVisibility();
            TouchShipControls.RefreshVisibility();
            // GameHUD receives the hide flag directly, while the other components are called with
            // no argument.
            GameHUD.Instance?.ApplyUserHiddenVisibility(_userHidden);
            ActionBarUI.Instance?.ApplyVisibility();
            RadarUI.Instance?.ApplyVisibility();
        }
    }
}
