/*
 * Flies the player's ship in a live sector with simulated keys, mouse drags and wheel, and checks
 * the flight model, its sync with the server, the inspect camera, the HUD's contents, visibility,
 * scale and layout, and the thermal rules. Ready brings each test to a known state: HUD built,
 * inspect mode off, windows hidden, GUI shown, throttle and cruise at zero and the ship stopped.
 * Throttle, cruise and UI scale live in the static GameSettings shared by all tests, which is why
 * Ready zeroes them and the UI scale test resets its value before it ends.
 */
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using VelteDor.Client.Gameplay;
using VelteDor.Client.Networking;
using VelteDor.Client.UI;
using VelteDor.Player;
using VelteDor.Shared.Gameplay;
using Xunit;

namespace VelteDor.Tests
{
    /// <summary>
    /// Flying in the sector from the keyboard: throttle and steering keys, InputCmd to the server,
    /// physics from the server's ship stats, the inspect camera and the flight HUD.
    /// </summary>
    public class FlightTests
    {
        /// <summary>In the sector, flying mode, no window open, GUI shown, throttle and cruise at zero and the ship at rest.</summary>
        private static ShipController Ready()
        {
            ShipController ship = Game.InSector();
            // All four HUD singletons must exist before any test reads their rectangles.
            Assert.True(Game.WaitFor(() => EnergyHudBootstrap.Instance != null && ShipSpeedHud.Instance != null
                && TouchThrustHud.Instance != null && ActionBarUI.Instance != null), "the flight HUD did not show");
            if (ShipCamera.Active.IsInspectionMode) Game.Do("key I");
            GameSettingsUI.Hide();
            GameMenuUI.Hide();
            ShipHudVisibility.SetUserHidden(false);
            GameSettings.SetThrustPercent(0f);
            GameSettings.SetCruiseSpeedPercent(0f);
            // With throttle and cruise at zero the ship brakes, which can take up to 5 s from a
            // previous test's speed.
            Assert.True(Game.WaitFor(() => ship.CurrentSpeed == 0f, 5f), "the ship did not come to rest");
            return ship;
        }

        private static string[] Texts(Component panel) =>
            panel.GetComponentsInChildren<TMP_Text>().Select(t => t.text).ToArray();

        private static Vector3 ServerPosition()
        {
            var net = NetClient.Instance;
            // The player's entity comes from the server's latest snapshot, matched by PlayerId;
            // First throws if it is missing.
            var me = net.LatestSnapshot.Entities.First(e => e.EntityId == net.PlayerId);
            return new Vector3(me.Position.X, me.Position.Y, me.Position.Z);
        }

        [Fact]
        public void Fly_ThrustMovesTheShip_InputReachesTheServer_ZeroThrustBrakes_KeysSteer()
        {
            ShipController ship = Ready();
            var combat = ship.GetComponent<CombatLogic>();
            Assert.True(combat.HasServerStats);
            Assert.Equal(combat.TotalMaxSpeed, ship.MaxSpeed);
            // Acceleration must equal the server's thrust divided by mass, to 3 decimals.
            Assert.Equal(combat.TotalThrust / combat.TotalMass, ship.Acceleration, 3);

            Vector3 start = ship.transform.position;
            // Three seconds of W fill the throttle to 100% and overflow the rest into cruise. The
            // 2 s wait lets the speed settle near the cruise cap.
            Game.Do("hold W 3", "wait 2");
            Assert.Equal(100f, GameSettings.ThrustPercent);
            Assert.InRange(GameSettings.CruiseSpeedPercent, 30f, 70f);
            float cap = GameSettings.GetCruiseCapMps(ship.MaxSpeed);
            // Speed must be within 90% of the cruise cap and may not exceed it by more than 0.01.
            Assert.InRange(ship.CurrentSpeed, cap * 0.9f, cap + 0.01f);
            Assert.True(Vector3.Distance(start, ship.transform.position) > 20f);
            Assert.True(Vector3.Distance(ShipCamera.Active.transform.position, ship.transform.position) < 30f, "the camera did not follow");
            Assert.Equal(1f, NetClient.Instance.CurrentInput.MoveY);

            // Holding S drains cruise and then thrust to zero, and the input sent to the server
            // drops to MoveY 0.
            Game.Do("hold S 4");
            Assert.Equal(0f, GameSettings.ThrustPercent);
            Assert.Equal(0f, GameSettings.CruiseSpeedPercent);
            Assert.Equal(0f, NetClient.Instance.CurrentInput.MoveY);
            Assert.True(Game.WaitFor(() => ship.CurrentSpeed == 0f, 3f), "the ship did not brake");
            // Alone in the sector the input goes out at the low reporting rate (every 5 s).
            Assert.True(Game.WaitFor(() => Vector3.Distance(ServerPosition(), ship.transform.position) < 0.5f, 6f),
                "the server's snapshot does not follow the ship");
            // The server-side position moved more than 20 units from the start too, not only the
            // client's ship.
            Assert.True(Vector3.Distance(start, ServerPosition()) > 20f);

            Vector3 forward = ship.transform.forward, up = ship.transform.up;
            Game.Do("hold A 0.5");
            // Roll keeps the nose within 1° while the up vector turns more than 15°.
            Assert.True(Vector3.Angle(forward, ship.transform.forward) < 1f && Vector3.Angle(up, ship.transform.up) > 15f, "roll");
            forward = ship.transform.forward;
            Game.Do("hold UpArrow 0.5");
            Assert.True(Vector3.Angle(forward, ship.transform.forward) > 15f, "pitch");
            forward = ship.transform.forward;
            up = ship.transform.up;
            Game.Do("hold LeftArrow 0.5");
            // Yaw turns the nose by more than 15° while keeping the up vector within 1°.
            Assert.True(Vector3.Angle(forward, ship.transform.forward) > 15f && Vector3.Angle(up, ship.transform.up) < 1f, "yaw");
        }

        [Fact]
        public void Camera_InspectModeStopsControls_KeysAndWheelZoom_MouseDragTurnsTheShip()
        {
            ShipController ship = Ready();
            ShipCamera cam = ShipCamera.Active;
            float Distance() => Vector3.Distance(cam.transform.position, ship.transform.position);

            // Inspect mode also puts the ship into HangarMode, where W leaves the throttle and
            // speed at zero.
            Game.Do("key I");
            Assert.True(cam.IsInspectionMode);
            Assert.True(ship.HangarMode);
            Game.Do("hold W 0.5");
            Assert.Equal(0f, GameSettings.ThrustPercent);
            Assert.Equal(0f, ship.CurrentSpeed);

            float far = Distance();
            Game.Do("hold PageUp 0.5");
            float near = Distance();
            // PageUp must bring the camera more than 20% closer.
            Assert.True(near < far * 0.8f, $"PageUp: {far} -> {near}");
            Game.Do("scroll -120");
            // A wheel step of -120 must zoom out more than 30% past the near distance.
            Assert.True(Distance() > near * 1.3f, "the wheel did not zoom out");

            Quaternion turned = ship.transform.rotation;
            // A 200-pixel horizontal drag turns the ship itself, expected between 60° and 80°.
            Game.Do("mousedrag 800,500 1000,500");
            Assert.InRange(Quaternion.Angle(turned, ship.transform.rotation), 60f, 80f);

            // Leaving inspect mode gives the controls back: W raises the throttle again.
            Game.Do("key I");
            Assert.False(cam.IsInspectionMode);
            Assert.False(ship.HangarMode);
            Game.Do("hold W 0.3");
            Assert.True(GameSettings.ThrustPercent > 0f);
        }

        [Fact]
        public void Hud_BarsShowTheServersStats_PanelsShowThrottleAndSpeed_AimMarksTheCameraAim()
        {
            ShipController ship = Ready();
            var combat = ship.GetComponent<CombatLogic>();
            var hud = EnergyHudBootstrap.Instance;
            // Waits just over a second so the HUD cards have had a refresh after Ready.
            Game.Do("wait 1.1");
            // Index 1 of each card's texts is the value line and index 2 the rate line, in whole
            // numbers, for example "350 / 500 MJ".
            Assert.Equal($"{combat.CurrentEnergy:F0} / {combat.TotalEnergyCapacity:F0} MJ", Texts(hud.EnergyRect)[1]);
            Assert.Equal($"{combat.CurrentStructure:F0} / {combat.TotalStructure:F0}", Texts(hud.StructureRect)[1]);
            Assert.Equal($"{combat.Current_Heat:F0} / {combat.Thermal_Capacity:F0} BTU", Texts(hud.ThermalRect)[1]);
            Assert.Equal($"+{combat.Heat_Generation_Passive:F1} / -{combat.Cooling_Capacity_Rate:F1}", Texts(hud.ThermalRect)[2]);
            Assert.True(combat.TotalEnergyCapacity > 0f && combat.TotalStructure > 0f && combat.Thermal_Capacity > 0f);
            string idleRate = Texts(hud.EnergyRect)[2];
            Assert.Equal($"+{combat.TotalEnergyGen:F1} MJ/s", idleRate);

            Game.Do("hold W 2.5");
            // The throttle panel lists its label, the thrust percent and the cruise percent
            // rounded to a whole number.
            Assert.Equal(new[] { "THRUST", "100%", Mathf.RoundToInt(GameSettings.CruiseSpeedPercent) + "%" }, Texts(TouchThrustHud.Instance.PanelRect));
            // With the engine running, the energy rate has to move away from its idle value within
            // 3 s.
            Assert.True(Game.WaitFor(() => Texts(hud.EnergyRect)[2] != idleRate, 3f), "the energy rate did not show the engine's load");
            string cruise = "cruise " + GameSettings.GetCruiseCapMps(ship.MaxSpeed).ToString("F0");
            Assert.True(Game.WaitFor(() => Texts(ShipSpeedHud.Instance.PanelRect)[2] == cruise, 1f), cruise);
            string[] speed = Texts(ShipSpeedHud.Instance.PanelRect);
            Assert.Equal(ship.CurrentSpeed.ToString("F0") + " m/s", speed[1]);
            Assert.NotEqual("0 m/s", speed[1]);

            GameObject crosshair = Game.Active("AimHudCanvas/Crosshair");
            Assert.True(PlayerHost.Seen(crosshair));
            Assert.True(ShipCamera.Active.TryGetAimVectors(out Vector3 origin, out Vector3 aim));
            Vector3 aimed = ShipCamera.Active.Camera.WorldToScreenPoint(origin + aim * 100f);
            // A point 100 units along the camera's aim, projected to the screen, must lie within 1
            // pixel of the crosshair.
            Assert.True(Vector2.Distance(aimed, crosshair.transform.position) < 1f, $"aim {aimed} marker {crosshair.transform.position}");
        }

        [Fact]
        public void HideGui_F1HidesAllGuiAndF1ShowsItAgain()
        {
            Ready();
            GameObject[] gui =
            {
                EnergyHudBootstrap.Instance.EnergyRect.gameObject, TouchThrustHud.Instance.PanelRect.gameObject,
                ShipSpeedHud.Instance.PanelRect.gameObject, Game.Active("AimHudCanvas/Crosshair"), ActionBarUI.Instance.BarRect.gameObject,
            };
            // The five HUD elements are checked by PlayerHost.Seen, both before and after each F1
            // press.
            Assert.All(gui, g => Assert.True(PlayerHost.Seen(g), g.name));

            Game.Do("key F1");
            Assert.True(ShipHudVisibility.IsUserHidden);
            Assert.All(gui, g => Assert.False(PlayerHost.Seen(g), g.name));
            // The "show" command's output is checked too, so the energy card's label must be gone
            // from it.
            Assert.DoesNotContain("ENERGY", Game.Do("show"));

            Game.Do("key F1");
            Assert.False(ShipHudVisibility.IsUserHidden);
            Assert.All(gui, g => Assert.True(PlayerHost.Seen(g), g.name));
        }

        [Fact]
        public void UiScale_SettingsStepperScalesTheHudCanvases()
        {
            Ready();
            // Starting from 100% gives a known scale of 1.
            GameSettings.SetUIScalePercent(100);
            Transform canvas = EnergyHudBootstrap.Instance.EnergyRect.parent;
            Game.Do("wait 0.1");
            Assert.Equal(1f, canvas.localScale.x, 3);

            // Two Plus clicks raise 100 to 120, so each step is 10 points and the HUD canvases
            // scale to 1.2.
            Game.Do("key Escape", "click SettingsButton", "click \"Row_UI scale/Plus\"", "click \"Row_UI scale/Plus\"", "wait 0.1");
            Assert.Equal(120, GameSettings.UIScalePercent);
            Assert.Equal(1.2f, canvas.localScale.x, 3);
            Assert.Equal(1.2f, TouchThrustHud.Instance.PanelRect.parent.localScale.x, 3);

            // The scale is shared in GameSettings, so it is reset before the test ends.
            GameSettings.SetUIScalePercent(100);
            Game.Do("wait 0.1");
            Assert.Equal(1f, canvas.localScale.x, 3);
            GameSettingsUI.Hide();
        }

        [Fact]
        public void HudLayout_BottomRowOnFirstRun_DraggedCardKeepsItsPlace()
        {
            Game.EnterSector();
            Ready();
            var hud = EnergyHudBootstrap.Instance;
            RectTransform[] row =
            {
                TouchThrustHud.Instance.PanelRect, ShipSpeedHud.Instance.PanelRect, ActionBarUI.Instance.BarRect,
                hud.StructureRect, hud.ThermalRect, hud.EnergyRect,
            };
            // On first run the cards sit in one row at y = 24, starting at x = 24, each next x
            // being the previous x plus the card's width plus a 2-pixel gap. For example, widths
            // of 200 and 150 give x = 24, 226 and 378.
            float x = 24f;
            foreach (RectTransform card in row)
            {
                Assert.Equal(new Vector2(x, 24f), card.anchoredPosition);
                x += card.sizeDelta.x + 2f;
            }

            // The drag handles show while the toolbox is open (it opens by itself in a station's area).
            if (!Game.WaitFor(() => ToolboxMenuUI.IsOpen, 1f)) Game.Do("click ToolboxMenu/Closed");
            Vector2 before = hud.StructureRect.anchoredPosition;
            Vector2 grip = UnityEngine.EventSystems.PointerInput.ScreenCenter(hud.StructureRect.Find("DragHandle").gameObject);
            Game.Do(FormattableString.Invariant($"mousedrag {grip.x},{grip.y} {grip.x - 300f},{grip.y + 200f}"));
            Vector2 dragged = hud.StructureRect.anchoredPosition;
            // The drag went 300 pixels left and 200 up; at least 150 and 100 of that must reach
            // the card's anchored position.
            Assert.True(dragged.x < before.x - 150f && dragged.y > before.y + 100f, $"{before} -> {dragged}");

            // The next build of the card (a new start) puts it where it was dragged.
            hud.StructureRect.anchoredPosition = before;
            // Reloads the saved position under the key "structure", which overrides the reset just
            // above.
            HudDragHandle.LoadAndApply(hud.StructureRect, "structure");
            Assert.Equal(dragged, hud.StructureRect.anchoredPosition);
            // Only the dragged card moves; the thermal card keeps its first-run place.
            Assert.Equal(new Vector2(row[4].anchoredPosition.x, 24f), hud.ThermalRect.anchoredPosition);
        }

        // ---------------- rules the jobs rest on ----------------

        [Fact]
        public void ThrustKeys_OverflowIntoCruise_DecreaseDrainsCruiseFirst()
        {
            Ready();
            // From 90%, half a second of W reaches 100% thrust, and the rest spills into cruise
            // (1–20%).
            GameSettings.SetThrustPercent(90f);
            Game.Do("hold W 0.5");
            Assert.Equal(100f, GameSettings.ThrustPercent);
            Assert.InRange(GameSettings.CruiseSpeedPercent, 1f, 20f);

            GameSettings.SetCruiseSpeedPercent(5f);
            // S takes the 5% of cruise first and only then lowers thrust, leaving it between 80%
            // and 99%.
            Game.Do("hold S 0.3");
            Assert.Equal(0f, GameSettings.CruiseSpeedPercent);
            Assert.InRange(GameSettings.ThrustPercent, 80f, 99f);
        }

        [Fact]
        public void Speed_HeldAtTheCruiseCap_DecaysToALowerCap_NoThrottleBrakes()
        {
            ShipController ship = Ready();
            GameSettings.SetThrustPercent(100f);
            GameSettings.SetCruiseSpeedPercent(20f);
            float cap = GameSettings.GetCruiseCapMps(ship.MaxSpeed);
            // At 20% cruise the cap is MaxSpeed × 0.2.
            Assert.Equal(ship.MaxSpeed * 0.2f, cap, 3);
            Game.Do("wait 1.5");
            // After 1.5 s the speed is at the cap, and it is checked again 0.3 s later to show it
            // is held there.
            Assert.Equal(cap, ship.CurrentSpeed, 2);
            Game.Do("wait 0.3");
            Assert.Equal(cap, ship.CurrentSpeed, 2);

            GameSettings.SetCruiseSpeedPercent(10f);
            Game.Do("wait 0.5");
            // Halving cruise to 10% halves the cap. After 0.5 s the speed must lie between half
            // the old cap and 95% of it, meaning it slows toward the new cap instead of jumping.
            Assert.InRange(ship.CurrentSpeed, cap * 0.5f, cap * 0.95f);

            GameSettings.SetThrustPercent(0f);
            GameSettings.SetCruiseSpeedPercent(0f);
            Assert.True(Game.WaitFor(() => ship.CurrentSpeed == 0f, 1.5f), "no throttle and no cruise did not brake");
        }

        [Fact]
        public void ThermalStates_AtTheirThresholds_AsTheHeatCardShowsThem_CriticalCutsThrust()
        {
            ShipController ship = Ready();
            ThermalUI card = EnergyHudBootstrap.Instance.ThermalUi;
            string Shown(float heat)
            {
                // Invalidating the schedule makes each call refresh right away, instead of waiting
                // for the once-per-second timing.
                card.InvalidateRefreshSchedule();
                // Capacity 100, generation 1 and cooling 5. Below a warning state, the line shows
                // the rate "+1.0 / -5.0".
                card.RefreshHudOncePerSecond(heat, 100f, 1f, 5f, ThermalSimulation.GetState(heat, 100f));
                return Texts(card)[2];
            }

            // With capacity 100 the checks pin each threshold: 70 starts WARNING, 90 CRITICAL, 100
            // OVERHEAT and 150 SUPERCRITICAL.
            Assert.Equal("+1.0 / -5.0", Shown(69.9f));
            Assert.Equal("WARNING", Shown(70f));
            Assert.Equal("WARNING", Shown(89.9f));
            Assert.Equal("CRITICAL", Shown(90f));
            Assert.Equal("OVERHEAT", Shown(100f));
            Assert.Equal("OVERHEAT", Shown(149.9f));
            Assert.Equal("SUPERCRITICAL", Shown(150f));

            var combat = ship.GetComponent<CombatLogic>();
            float full = combat.TotalThrust / combat.TotalMass;
            // Warning keeps full acceleration, and Critical scales it by
            // CriticalEngineThrustMultiplier.
            combat.ApplyThermalFromServer(combat.Thermal_Capacity * 0.8f, combat.Thermal_Capacity, ThermalState.Warning, 0f);
            Assert.Equal(full, ship.Acceleration, 3);
            combat.ApplyThermalFromServer(combat.Thermal_Capacity * 0.95f, combat.Thermal_Capacity, ThermalState.Critical, 0f);
            Assert.Equal(full * ThermalSimulation.CriticalEngineThrustMultiplier, ship.Acceleration, 3);
            // Returning to Nominal restores the full thrust-to-mass acceleration.
            combat.ApplyThermalFromServer(0f, combat.Thermal_Capacity, ThermalState.Nominal, combat.Net_Heat_Rate);
            Assert.Equal(full, ship.Acceleration, 3);
        }

        [Fact]
        public void Alerts_HudAlertBlinks_ConnectionNoticeToastGoesAway()
        {
            Ready();
            GameHUD.Instance.ShowAlert("Out of ammo");
            TMP_Text alert = Game.Active("GameHUDCanvas/AlertText").GetComponent<TMP_Text>();
            Assert.Equal("Out of ammo", alert.text);
            // Tracks the alert's lowest and highest alpha over up to 3 s; a blink has to dip below
            // 0.2 and rise above 0.8.
            float low = 1f, high = 0f;
            Assert.True(Game.WaitFor(() =>
            {
                low = Mathf.Min(low, alert.color.a);
                high = Mathf.Max(high, alert.color.a);
                return low < 0.2f && high > 0.8f;
            }, 3f), $"alpha {low}..{high}");
            GameHUD.Instance.HideAlert();

            ConnectionNotice.Show("Reconnected.");
            Game.Do("wait 0.1");
            Assert.True(Game.Shows("Reconnected."));
            // The connection toast must disappear by itself within 5 s.
            Assert.True(Game.WaitFor(() => !Game.Shows("Reconnected."), 5f), "the toast stayed");
        }
    }
}
