/*
 * Drives the running client and the test game server through xUnit facts about weapons, alongside
 * direct checks of the shared combat rules. The job tests share one path. EnterAndLock enters the
 * sector, waits for the inventory and the blaster's action-bar slot, then locks a contact by
 * clicking the radar cell whose distance matches it. Each test then moves ammunition into cargo
 * with ToCargo and sends input through Game.Do. Server-side state is reached by reflection through
 * ServerEntity and SetField, to shorten a fight and to bring a destroyed target back. The rule
 * tests call WeaponGateEvaluator, CombatLog and RocketFlight directly, without entering the
 * sector.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using VelteDor.Client.Gameplay;
using VelteDor.Client.Networking;
using VelteDor.Client.UI;
using VelteDor.Shared.Combat;
using VelteDor.Shared.Items;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;
using Xunit;

namespace VelteDor.Tests
{
    /// <summary>
    /// Weapons, rockets and ammunition: the starter ship's blaster toggled from its action-bar slot at a locked
    /// target, the server's results, the combat log and the out-of-ammo alert, loading ammunition by dropping it on
    /// a slot, a rocket launcher's magazine, manual shot, flight and detonation, and other pilots' shots.
    /// </summary>
    public class WeaponTests
    {
        /// <summary>
        /// These item definition ids are compared against ItemInstance.DefinitionId. BlasterKey is
        /// the key the magazine store files the blaster's loaded ammunition under.
        /// </summary>
        private const int BlasterChargeId = 110, RocketLauncherId = 107, BasicRocketId = 111;
        private const string BlasterKey = "Basic Blaster|4";

        /// <summary>
        /// Inventory and Ship are properties rather than fields, so every read goes through
        /// Instance again and follows whatever objects exist after EnterSector.
        /// </summary>
        private static InventoryManager Inventory => InventoryManager.Instance;

        private static Transform Ship => PlayerTracker.Instance.LocalPlayer.transform;

        private static Transform Contact(string namePrefix)
        {
            Transform found = null;
            // Polls until the root object of any EntityInfo has a name starting with the prefix.
            // The assignment inside the lambda keeps the match so it can be returned after the
            // wait. The ordinal comparison keeps the prefix check independent of culture.
            Assert.True(Game.WaitFor(() => (found = UnityEngine.Object.FindObjectsByType<EntityInfo>(FindObjectsSortMode.None)
                .Select(e => e.transform.root).FirstOrDefault(t => t.name.StartsWith(namePrefix, StringComparison.Ordinal))) != null), "no contact " + namePrefix);
            return found;
        }

        /// <summary>The radar cell whose distance is the contact's (the grid re-sorts each second).</summary>
        private static string CellOf(Transform contact)
        {
            // The cells are matched by distance because the grid's order changes as it re-sorts,
            // so a fixed cell index would not stay on this contact.
            float meters = Vector3.Distance(Ship.position, contact.position);
            string best = null;
            float gap = float.MaxValue;
            // At most 20 cells are read, and the scan stops at the first cell that has no text.
            for (int i = 0; i < 20; i++)
            {
                string text = Game.Text("Grid/Cell_" + i + "/Text");
                if (text == null) break;
                // Cell text is a distance with a trailing m, parsed with the invariant culture so
                // the decimal point reads the same everywhere. Example: at 412.3 m, cells reading
                // 430m and 410m give gaps of 17.7 and 2.3, so Cell_1 is kept.
                float d = Math.Abs(float.Parse(text.TrimEnd('m'), System.Globalization.CultureInfo.InvariantCulture) - meters);
                if (d < gap) { gap = d; best = "Grid/Cell_" + i; }
            }
            // If the nearest gap is 3 m or more, the result is null. This keeps the caller's wait
            // polling instead of clicking another contact's row.
            return gap < 3f ? best : null;
        }

        /// <summary>Enters the sector with a new pilot, skips the tutorial and locks the contact on the radar.</summary>
        private static Transform EnterAndLock(string contactPrefix)
        {
            // Each wait guards the step after it: the action bar, the tutorial button and the
            // radar are only used once they have appeared.
            Game.EnterSector();
            Assert.True(Game.WaitFor(() => Inventory != null && Inventory.Items.Any(i => i.DefinitionId == BlasterChargeId)), "the inventory did not arrive");
            Assert.True(Game.WaitFor(() => Game.Active("ActionBar_M5") != null), "the blaster's slot did not show");
            // The tutorial is skipped only when its button is showing, so an entry without it goes
            // straight on.
            if (Game.Active("SkipTutorial") != null) Game.Do("click SkipTutorial");
            Transform contact = Contact(contactPrefix);
            // X has to bring up the radar grid, because the next wait needs a cell for this
            // contact.
            Game.Do("key X");
            Assert.True(Game.WaitFor(() => CellOf(contact) != null), "the contact has no radar cell");
            // The cell is looked up again at click time, because the grid may have re-sorted since
            // the wait succeeded.
            Game.Do("click " + CellOf(contact));
            // The lock only counts when the radar's locked target resolves to this same contact,
            // not when any contact is locked.
            Assert.True(Game.WaitFor(() => RadarUI.Instance.GetLockedTarget() != null && EntityInfo.IsSameContact(RadarUI.Instance.GetLockedTarget(), contact)),
                "the contact was not locked");
            return contact;
        }

        /// <summary>
        /// Sums the quantities of every stack of the definition in the active ship's cargo, so
        /// split stacks count together.
        /// </summary>
        private static int CargoCount(int definitionId) =>
            Inventory.Items.Where(i => i.StorageId == Inventory.GetShipCargoStorageId() && i.DefinitionId == definitionId).Sum(i => i.Quantity);

        /// <summary>Moves units of an item from station storage into the ship's cargo, as the inventory's drag does.</summary>
        private static ItemInstance ToCargo(int definitionId, int units)
        {
            // Takes the first stack of the definition held outside the cargo; First throws if
            // there is none.
            ItemInstance stack = Inventory.Items.First(i => i.DefinitionId == definitionId && i.StorageId != Inventory.GetShipCargoStorageId());
            int before = CargoCount(definitionId);
            Inventory.SendMoveItemRequest(stack.InstanceId, Inventory.GetShipCargoStorageId(), units);
            // The cargo total must rise by exactly the units moved, so a partial or doubled move
            // fails the assert.
            Assert.True(Game.WaitFor(() => CargoCount(definitionId) == before + units), "the item did not reach the cargo");
            // Returns the first cargo stack of the definition, which the tests then drop on a
            // slot.
            return Inventory.Items.First(i => i.DefinitionId == definitionId && i.StorageId == Inventory.GetShipCargoStorageId());
        }

        /// <summary>
        /// The slot is the nearest ActionBarSlot above the named active icon in the hierarchy.
        /// </summary>
        private static ActionBarSlot SlotOf(string iconName) => Game.Active(iconName).GetComponentInParent<ActionBarSlot>();

        /// <summary>A sector entity of the server stand-in, to set up its hit points for a short fight.</summary>
        private static object ServerEntity(int id)
        {
            // Reads the server world's private _entities map by reflection, keyed by entity id.
            // The lookup runs while holding the world's _gate object as a lock, so it cannot
            // interleave with other code that locks the same object.
            var entities = (System.Collections.IDictionary)typeof(VelteDor.Stubs.GameServer.GameWorld)
                .GetField("_entities", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Game.Server.World);
            lock (typeof(VelteDor.Stubs.GameServer.GameWorld).GetField("_gate", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Game.Server.World))
                return entities[id];
        }

        private static void SetField(object target, string name, object value)
        {
            // Looks for a public field first, then a non-public instance field, and only then sets
            // a public property of that name, so callers can name either kind of member.
            var f = target.GetType().GetField(name) ?? target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
            if (f != null) f.SetValue(target, value);
            else target.GetType().GetProperty(name).SetValue(target, value);
        }

        // ───────────────────────── jobs ─────────────────────────

        [Fact]
        public void ToggleFire_LoadedBlasterHitsTheLockedTarget_LogsIt_AndDisarmsWhenItIsDestroyed()
        {
            Transform target = EnterAndLock("Practice Target_");
            // This combat entity id is the one used in the log lines, in the snapshot checks and
            // in the server lookup.
            int targetId = EntityInfo.ResolveCombatEntityId(target);
            ItemInstance charges = ToCargo(BlasterChargeId, 20);
            // Dropping the charges on the blaster's slot chooses them as its ammunition. The store
            // then reports the charge definition under BlasterKey.
            SlotOf("ActionBar_M5").OnItemDropped(charges);
            Assert.True(Game.WaitFor(() => RocketMagazineStore.GetLoadedAmmo(BlasterKey) == BlasterChargeId), "the blaster did not take the charges");

            // Three hits' worth of structure left (25 + 5 per shot), so the fight is short.
            object entity = ServerEntity(targetId);
            // 90 structure at 30 damage per hit is three hits. That is why the cargo is expected
            // to fall from 20 to 17 charges below.
            SetField(entity, "Structure", 90f);
            try
            {
                // The energy after the fight must stay below this sampled value plus 3.
                float energyBefore = CombatLogicOf().CurrentEnergy;
                string log = Game.Logged(() =>
                {
                    // Digit2 turns the blaster on. The ACTIVE label is checked at once, and the
                    // radar lock clearing within 10 s is taken as the target's destruction.
                    Game.Do("key Digit2");
                    Assert.True(Game.Active("ActionBar_M5/ActiveLabel") != null, "the slot did not show ACTIVE");
                    Assert.True(Game.WaitFor(() => RadarUI.Instance.GetLockedTarget() == null, 10f), "the target was not destroyed");
                });
                Assert.Contains($"[Combat] Hit Practice Target (#{targetId}) for 30.0 from Basic Blaster", log);
                Assert.Contains($"[Combat] TARGET DESTROYED: Practice Target (#{targetId})", log);
                // Once the target is destroyed, the slot loses its ACTIVE label and the engagement
                // controller holds no active weapons, so fire does not carry over to anything
                // else.
                Assert.Null(Game.Active("ActionBar_M5/ActiveLabel"));
                Assert.False(Ship.GetComponent<WeaponEngagementController>().HasActivatedWeapons);
                Assert.Equal(17, CargoCount(BlasterChargeId));
                Assert.True(CombatLogicOf().CurrentEnergy < energyBefore + 3f);
                // The destroyed entity has to leave the server's snapshot as well, not only the
                // radar.
                Assert.True(Game.WaitFor(() => NetClient.Instance.LatestSnapshot.Entities.All(e => e.EntityId != targetId)), "the destroyed target stayed in the snapshot");
            }
            finally
            {
                // Back at once for the next test.
                SetField(entity, "RespawnAtMs", 0L);
                // This wait runs in the finally, so the entity is back in the snapshot before the
                // test ends, whether the body passed or threw.
                Assert.True(Game.WaitFor(() => NetClient.Instance.LatestSnapshot.Entities.Any(e => e.EntityId == targetId)), "the target did not come back");
            }
        }

        /// <summary>
        /// Looked up on each call through the current local player.
        /// </summary>
        private static CombatLogic CombatLogicOf() => Ship.GetComponent<CombatLogic>();

        [Fact]
        public void OutOfAmmo_BlasterWithNoChargesInCargoPausesWithTheAlert_ChargesClearIt()
        {
            EnterAndLock("Practice Target_");
            ItemInstance charges = Inventory.Items.First(i => i.DefinitionId == BlasterChargeId);
            // Chosen while the charges are still in station storage: nothing to fire from the cargo.
            SlotOf("ActionBar_M5").OnItemDropped(charges);
            Assert.True(Game.WaitFor(() => RocketMagazineStore.GetLoadedAmmo(BlasterKey) == BlasterChargeId));
            string log = Game.Logged(() =>
            {
                // Clicking the slot turns fire on, as Digit2 does above. With no charges in cargo,
                // the alert has to appear.
                Game.Do("click ActionBar_M5");
                Assert.True(Game.WaitFor(() => Game.Text("AlertText") == "OUT OF AMMO"), "no alert");
                // The extra half second gives repeated denials time to show up: the log must hold
                // exactly one pause line and no resume line.
                Game.Do("wait 0.5");
            });
            Assert.Equal(1, log.Split('\n').Count(l => l.Contains("Basic Blaster fire paused: out of ammunition")));
            Assert.DoesNotContain("resuming fire", log);
            // The radar contact panel shows the same status as the alert.
            Assert.Equal("OUT OF AMMO", Game.Text("RadarContactPanel/Body/Status/Text"));

            // Five charges reaching the cargo clear the alert without the slot being pressed
            // again.
            ToCargo(BlasterChargeId, 5);
            Assert.True(Game.WaitFor(() => Game.Active("AlertText") == null), "the alert stayed");
        }

        [Fact]
        public void ManualRocket_EmptyMagazineLoadsFromStorage_ShotLaunchesAndDetonates_RoundsCountDown()
        {
            Transform target = EnterAndLock("GmEntity_");
            // Fit the launcher from station storage, as the hangar's module edit does.
            string dna = NetClient.Instance.PendingShipDNA;
            string storage = Inventory.Items.First(i => i.DefinitionId == RocketLauncherId).StorageId;
            NetClient.Instance.Send(NetMsgId.ApplyShipModuleEditRequest, new ApplyShipModuleEditRequestPacket
            {
                RequestId = "fit-launcher", FinalShipDna = dna + "|Basic Rocket Launcher,0,-0.5,0.5,0,0,0",
                StockDefinitionIds = new List<int> { RocketLauncherId }, StockQuantities = new List<int> { 1 }, StockStorageIds = new List<string> { storage },
                ServiceProviderId = "station-velte-1",
            });
            // An icon for the new module counts on either the action bar or the toolbox; the next
            // step drags the toolbox one.
            Assert.True(Game.WaitFor(() => Game.Active("ActionBar_M9") != null || Game.Active("Item_M9_8") != null), "no launcher icon");
            // A new module's icon docks in the toolbox; dragged out to float, it fires on a click.
            Game.Do("drag Item_M9_8 ToolboxFloatLayer");
            Assert.True(Game.WaitFor(() => Game.Active("ToolboxFloatLayer/Item_M9_8") != null), "the launcher's icon did not float");
            const string icon = "ToolboxFloatLayer/Item_M9_8";
            const string key = "Basic Rocket Launcher|8";
            // The new launcher starts with an empty magazine under this key.
            Assert.Equal(0, RocketMagazineStore.GetRounds(key));

            string log = Game.Logged(() =>
            {
                // The first press finds the magazine empty and asks for a load of the first rocket it can reach.
                Game.Do("click " + icon);
                // (The engine ends a drag with a click on the icon under the pointer, which the icon swallows; the start's
                // drag releases on the float layer, so here that first click comes from the test.)
                if (!Game.WaitFor(() => RocketMagazineStore.GetRounds(key) == 4, 2f)) Game.Do("click " + icon);
                // Whichever click got through, the magazine ends up with 4 basic rockets and a
                // reload running, which the label shows.
                Assert.True(Game.WaitFor(() => RocketMagazineStore.GetRounds(key) == 4), "the magazine did not load");
                Assert.Equal(BasicRocketId, RocketMagazineStore.GetLoadedAmmo(key));
                Assert.True(RocketMagazineStore.IsReloading(key));
                Assert.StartsWith("Reloading", Game.Active(icon + "/MagazineLabel").GetComponent<Text>().text);
                Assert.True(Game.WaitFor(() => !RocketMagazineStore.IsReloading(key), 5f));
                // A short pause before reading the label, after the reload has ended.
                Game.Do("wait 0.1");
                Assert.Equal("4/4", Game.Active(icon + "/MagazineLabel").GetComponent<Text>().text);

                // A shot spawns a RocketProjectile and the label drops by one round. The
                // projectile vanishing within 10 s counts as detonation.
                Game.Do("click " + icon);
                Assert.True(Game.WaitFor(() => UnityEngine.Object.FindObjectsByType<RocketProjectile>(FindObjectsSortMode.None).Length > 0), "no rocket flew");
                Assert.True(Game.WaitFor(() => Game.Active(icon + "/MagazineLabel").GetComponent<Text>().text == "3/4"));
                Assert.True(Game.WaitFor(() => UnityEngine.Object.FindObjectsByType<RocketProjectile>(FindObjectsSortMode.None).Length == 0, 10f), "the rocket did not detonate");
            });
            // An object named RocketExplosion must be left in the scene after the rocket is gone.
            Assert.Contains(UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None), t => t.name.StartsWith("RocketExplosion", StringComparison.Ordinal));
            // After the load and the shot, 8 basic rockets remain across all stacks and storages.
            Assert.Equal(8, Inventory.Items.Where(i => i.DefinitionId == BasicRocketId).Sum(i => i.Quantity));
        }

        [Fact]
        public void RemoteShot_AnotherPilotsBroadcastShotFliesAsABolt()
        {
            EnterAndLock("Practice Target_");
            // The using statement disposes the wingman's socket when the test ends, pass or fail.
            using var wingman = new Wingman("Gunner");
            // Bolts already in the scene are counted first, so only a new one satisfies the wait.
            int before = UnityEngine.Object.FindObjectsByType<LaserBolt>(FindObjectsSortMode.None).Length;
            int target = EntityInfo.ResolveCombatEntityId(Contact("Practice Target_"));
            // One shot from the second pilot at the practice target's combat id. The server's
            // broadcast of it has to produce a LaserBolt on this client.
            wingman.Fire(target, 1);
            Assert.True(Game.WaitFor(() => UnityEngine.Object.FindObjectsByType<LaserBolt>(FindObjectsSortMode.None).Length > before), "no bolt for the other pilot's shot");
        }

        // ───────────────────────── rules ─────────────────────────

        private static ModuleStats Blaster => new ModuleStats { BaseDamage = 25, FireRate = 2, WeaponRange = 800, EnergyConsumptionActive = 1.5f, AcceptedAmmunition = new[] { "Blaster Charge" } };

        private static readonly CombatVec3 Origin = new CombatVec3(0, 0, 0), Forward = new CombatVec3(0, 0, 1);

        [Fact]
        public void WeaponGates_InOrder_NoWeapon_Range_Alignment_Energy()
        {
            var ahead = new CombatVec3(0, 0, 500);
            // With the target 500 m ahead, inside the 800 m range, and 100 energy, every gate
            // passes.
            WeaponGateResult ok = WeaponGateEvaluator.Evaluate(Blaster, Origin, Origin, Forward, ahead, 100f);
            Assert.True(ok.CanFire);
            Assert.Equal(WeaponGateFailure.None, ok.Failure);

            Assert.Equal(WeaponGateFailure.InvalidWeapon, WeaponGateEvaluator.Evaluate(null, Origin, Origin, Forward, ahead, 100f).Failure);
            // A module with harvest stats and a range but no damage counts as no weapon, the same
            // as null.
            Assert.Equal(WeaponGateFailure.InvalidWeapon, WeaponGateEvaluator.Evaluate(new ModuleStats { HarvestSpeed = 12, WeaponRange = 500 }, Origin, Origin, Forward, ahead, 100f).Failure);

            // Out of range wins over a bad aim and an empty reactor.
            var farBehind = new CombatVec3(0, 0, -900);
            // 900 m behind is beyond the 800 m range. That failure is reported even though the aim
            // is 180° off and energy is 0.
            WeaponGateResult far = WeaponGateEvaluator.Evaluate(Blaster, Origin, Origin, Forward, farBehind, 0f);
            Assert.False(far.CanFire);
            Assert.Equal(WeaponGateFailure.OutOfRange, far.Failure);
            Assert.False(far.InRange);

            // 20° off the nose is outside the 18° cone; then energy.
            var offAxis = new CombatVec3((float)Math.Sin(20 * Math.PI / 180) * 500, 0, (float)Math.Cos(20 * Math.PI / 180) * 500);
            // At 500 m, inside range, the 20° offset fails on alignment even though energy is also
            // 0, so alignment is judged first.
            WeaponGateResult aside = WeaponGateEvaluator.Evaluate(Blaster, Origin, Origin, Forward, offAxis, 0f);
            Assert.Equal(WeaponGateFailure.NotAligned, aside.Failure);
            Assert.False(aside.Aligned);
            // 15° off the nose at 500 m fires when there is energy.
            var inCone = new CombatVec3((float)Math.Sin(15 * Math.PI / 180) * 500, 0, (float)Math.Cos(15 * Math.PI / 180) * 500);
            Assert.True(WeaponGateEvaluator.Evaluate(Blaster, Origin, Origin, Forward, inCone, 100f).CanFire);
            // 1 energy is refused where 100 passed, and HasEnergy is false.
            WeaponGateResult flat = WeaponGateEvaluator.Evaluate(Blaster, Origin, Origin, Forward, ahead, 1f);
            Assert.Equal(WeaponGateFailure.InsufficientEnergy, flat.Failure);
            Assert.False(flat.HasEnergy);

            // A launcher's rockets steer: no cone.
            var launcher = new ModuleStats { RocketCapacity = 4, WeaponRange = 1500, FireRate = 1, AcceptedAmmunition = new[] { "Basic Rocket" } };
            // The launcher fires 20° off the nose and with 0 energy.
            Assert.True(WeaponGateEvaluator.Evaluate(launcher, Origin, Origin, Forward, offAxis, 0f).CanFire);
        }

        [Fact]
        public void ServerDenials_OverheatedAndNoAmmo_PauseWithTheirReasons()
        {
            // Overheated weapons and empty ones are refused by the server: the log says why.
            string log = Game.Logged(() =>
            {
                CombatLog.LogWeaponDenied(new ShipActionResult { Success = false, Error = ShipActionError.Overheated }, "Basic Blaster");
                // The out-of-ammo alert is hidden between the two denials; both reasons must still
                // be logged.
                CombatLog.HideOutOfAmmoAlert();
                CombatLog.LogWeaponDenied(new ShipActionResult { Success = false, Error = ShipActionError.NoAmmo }, "Basic Blaster");
            });
            Assert.Contains("[Combat] Basic Blaster fire paused: thermal systems overheated", log);
            Assert.Contains("[Combat] Basic Blaster fire paused: out of ammunition", log);
            // Hidden again so the alert does not stay up for later tests.
            CombatLog.HideOutOfAmmoAlert();
        }

        [Fact]
        public void RocketFlight_BoostsStraight_ThenHomesAtCruiseSpeedWithinItsTurnRate()
        {
            var pos = new CombatVec3(0, 0, 0);
            var dir = new CombatVec3(0, 0, 1);
            float boost = 0.5f, speed = 0f;
            var target = new CombatVec3(100, 0, 0);

            Assert.True(RocketFlight.IsBoosting(boost));
            // The arguments are cruise speed 50, boost speed 120 and a 0.25 s step. While
            // boosting, the rocket flies straight along its nose at 120: 120 × 0.25 = 30 m on Z,
            // none on X, and the boost time falls from 0.5 to 0.25.
            RocketFlight.Step(ref pos, ref dir, ref boost, ref speed, target, 50f, 120f, 0.25f);
            Assert.Equal(120f, speed);
            Assert.Equal(0.25f, boost, 4);
            Assert.Equal(30f, pos.Z, 3);
            Assert.Equal(0f, pos.X, 3);
            // A second quarter second uses up the rest of the boost.
            RocketFlight.Step(ref pos, ref dir, ref boost, ref speed, target, 50f, 120f, 0.25f);
            Assert.False(RocketFlight.IsBoosting(boost));

            // Cruise: the nose turns at most 180°/s towards the target (45° in a quarter second).
            RocketFlight.Step(ref pos, ref dir, ref boost, ref speed, target, 50f, 120f, 0.25f);
            // Speed falls to the 50 cruise value, and the nose begins turning towards the target
            // on +X.
            Assert.Equal(50f, speed);
            Assert.True(dir.X > 0f);
            float turned = CombatVec3.AngleDeg(new CombatVec3(0, 0, 1), dir);
            // The turn is between 1° and 45.5°, which is the 45° limit plus room for rounding.
            Assert.InRange(turned, 1f, 45.5f);

            // Given time, it closes on the target.
            float closest = float.MaxValue;
            // 300 steps of 0.02 s give 6 s of flight. The closest approach is tracked rather than
            // the final position, since the rocket may pass the target.
            for (int i = 0; i < 300; i++)
            {
                RocketFlight.Step(ref pos, ref dir, ref boost, ref speed, target, 50f, 120f, 0.02f);
                closest = Math.Min(closest, (target - pos).Length);
            }
            Assert.True(closest < 2f, "the rocket did not reach its target");
            // With a zero time step the position stays at the origin.
            Assert.Equal(new CombatVec3(0, 0, 0), Step0());
        }

        private static CombatVec3 Step0()
        {
            // No time, no move.
            var pos = new CombatVec3(0, 0, 0);
            var dir = new CombatVec3(0, 0, 1);
            float boost = 1f, speed = 0f;
            RocketFlight.Step(ref pos, ref dir, ref boost, ref speed, new CombatVec3(10, 0, 0), 50f, 120f, 0f);
            return pos;
        }
    }
}
