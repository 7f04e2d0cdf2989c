using System;
using System.Linq;
using UnityEngine;
using VelteDor.Client.Gameplay;
using VelteDor.Client.Networking;
using VelteDor.Client.UI;
using VelteDor.Client.UI.Tutorial;
using VelteDor.Client.VFX;
using VelteDor.Shared.Combat;
using VelteDor.Shared.Gameplay;
using VelteDor.Shared.Items;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;
using Xunit;

namespace VelteDor.Tests
{
    /// <summary>
    /// Mining and asteroids: the field built from the sector seed and placed by AsteroidSpawner, harvesting
    /// with the starter ship's miner (lock on the radar, approach, toggle the action-bar slot), cargo and its
    /// limit, depletion and respawn, and dynamic asteroids, against the server stand-in.
    /// </summary>
    public class MiningTests : IDisposable
    {
        private static NetClient Net => NetClient.Instance;

        /// <summary>Skip tutorial turns the tutorial off in the (process-wide) settings; a new start has it on.</summary>
        public void Dispose() => GameSettings.SetPlayTutorialEnabled(true);

        /// <summary>Enters the sector, skips the tutorial, opens the radar and locks its nearest contact (an asteroid).</summary>
        private static EntityInfo EnterAndLockNearestAsteroid()
        {
            Game.EnterSector();
            // A new pilot's cargo is empty; until the server's Inventory arrives the last pilot's shows.
            Assert.True(Game.WaitFor(() => CargoUsed() == 0f), "the new pilot's inventory did not arrive");
            if (Game.Active("SkipTutorial") != null) Game.Do("click SkipTutorial");
            LockAnAsteroidOnTheRadar();
            EntityInfo locked = EntityInfo.FindForTransform(RadarUI.Instance.GetLockedTarget());
            Assert.True(locked.CanHarvest);
            return locked;
        }

        /// <summary>Opens the radar and clicks its contacts, nearest first, until an asteroid is locked.</summary>
        private static void LockAnAsteroidOnTheRadar()
        {
            // The radar's open state is kept per account, so a new pilot's starts docked.
            if (!RadarUI.Instance.IsExpanded) Game.Do("click Item_Radar");
            // The field is placed over a few frames and the radar rescans now and then.
            for (int attempt = 0; attempt < 40; attempt++)
            {
                for (int i = 0; Game.Active("Cell_" + i) != null; i++)
                {
                    // The locked contact is listed first, so each try starts from the unlocked, nearest-first grid.
                    if (Game.Active("XBtn") != null) Game.Do("click XBtn", "wait 0.2");
                    if (Game.Active("Cell_" + i) == null) break;
                    Game.Do("click Cell_" + i);
                    if (Game.Text("RadarContactPanel/TitleBar/Title") == "Asteroid") return;
                }
                Game.Do("wait 0.25");
            }
            Assert.Fail("no asteroid on the radar");
        }

        private static int AsteroidIdOf(EntityInfo info)
        {
            Assert.True(AsteroidEntityIds.TryParseEntityId(info.NetworkEntityId, out int asteroidId));
            return asteroidId;
        }

        private static float CargoUsed()
        {
            var inventory = InventoryManager.Instance;
            return inventory.StorageContainers.TryGetValue(inventory.GetShipCargoStorageId(), out var cargo) ? cargo.UsedVolume : -1f;
        }

        private static bool BeamShown()
        {
            var line = PlayerTracker.Instance.LocalPlayer.GetComponentInChildren<MiningLaserBeamVfx>()?.GetComponent<LineRenderer>();
            return line != null && line.enabled;
        }

        [Fact]
        public void AsteroidField_FromSeedAsTheServers_NearestPlacedAsHarvestTargets_OnRadar()
        {
            Game.EnterSector();
            var server = AsteroidGenerator.Generate(Game.Server.Data.SectorSeed);
            Assert.Equal(server.Select(a => (a.Id, a.Position.X, a.Position.Y, a.Position.Z, a.Scale, a.TypeId)),
                Net.LastAsteroidField.Asteroids.Select(a => (a.Id, a.Position.X, a.Position.Y, a.Position.Z, a.Scale, a.TypeId)));

            // The nearest MaxAsteroidInstances to the spawn point are placed; a TypeId with no prefab is skipped.
            Vector3 spawn = Net.SpawnPosition;
            var expected = server.OrderBy(a => (new Vector3(a.Position.X, a.Position.Y, a.Position.Z) - spawn).sqrMagnitude)
                .Take(GamePerformance.MaxAsteroidInstances).Where(a => a.TypeId < 9).ToDictionary(a => a.Id);
            Assert.True(Game.WaitFor(() => UnityEngine.Object.FindObjectsByType<HarvestableEntityView>(FindObjectsSortMode.None)
                .Count(v => v.name.StartsWith("Asteroid_")) == expected.Count), "the field was not placed");
            foreach (var view in UnityEngine.Object.FindObjectsByType<HarvestableEntityView>(FindObjectsSortMode.None).Where(v => v.name.StartsWith("Asteroid_")))
            {
                var data = expected[int.Parse(view.name.Substring("Asteroid_".Length))];
                var info = view.GetComponent<EntityInfo>();
                Assert.Equal(AsteroidEntityIds.ToEntityId(data.Id), info.NetworkEntityId);
                Assert.True(info.CanHarvest);
                Assert.Equal("Harvestable", view.tag);
                Assert.NotNull(view.GetComponent<Floater>());
                Assert.Equal(data.Scale * GamePerformance.AsteroidBaseVisualScale, view.transform.localScale.x, 3);
            }

            LockAnAsteroidOnTheRadar();
            Assert.StartsWith("Asteroid_", RadarUI.Instance.GetLockedTarget().name);
        }

        [Fact]
        public void Harvest_MinerCycleAddsOreToCargo_LogsIt_AndShowsTheBeam()
        {
            string log = Game.Logged(() =>
            {
                EntityInfo asteroid = EnterAndLockNearestAsteroid();
                Assert.False(asteroid.GetComponent<Floater>().SpinActivated);
                Game.Do("click ABtn", "click ActionBar_M6");
                Assert.True(Game.WaitFor(BeamShown), "the mining beam did not show");
                // Basic Miner: 12 m³/min, so one 5 s cycle brings 1 m³ of ore into the ship's cargo.
                Assert.True(Game.WaitFor(() => CargoUsed() >= 1f), "no ore reached the cargo");
                Assert.Equal(1f, CargoUsed(), 3);
                Assert.Equal("Mining", Game.Text("RadarContactPanel/Body/Status/Text"));
                Assert.Contains(InventoryManager.Instance.Items,
                    i => i.StorageId == InventoryManager.Instance.GetShipCargoStorageId() && (i.DefinitionId == 18 || i.DefinitionId == 19));
                Assert.Equal(asteroid.transform, RadarUI.Instance.GetLockedTarget());
                // The cycle's result comes just after the inventory it filled.
                Game.Do("wait 0.5");
                // A mined rock starts to spin.
                Assert.True(asteroid.GetComponent<Floater>().SpinActivated);
            });
            Assert.Matches(@"\[Harvest\] Asteroid #\d+ \((Stone|Iron Ore)\): \+1\.00 m³", log);
        }

        [Fact]
        public void CargoFull_StopsMiningWithItsMessage()
        {
            string log = Game.Logged(() =>
            {
                EnterAndLockNearestAsteroid();
                // Room for one more cycle (1 m³) and a half.
                Game.Server.World.FillShipCargo(Net.PlayerId, 1.5f);
                Assert.True(Game.WaitFor(() => CargoUsed() >= 48f), "the filled cargo did not arrive");
                Game.Do("click ABtn", "click ActionBar_M6");
                Assert.True(Game.WaitFor(() => Game.Text("RadarContactPanel/Body/Status/Text") == "CARGO HOLD FULL"), "mining did not stop on a full cargo");
                Assert.Equal(49.5f, CargoUsed(), 3);
                Assert.False(BeamShown());
                Game.Do("wait 0.5");
                Assert.Equal(49.5f, CargoUsed(), 3);
            });
            Assert.Contains("[Harvest] Basic Miner paused: cargo hold full", log);
        }

        [Fact]
        public void DepletedAsteroid_HidesUntilItsRespawnTime_ThenComesBack()
        {
            float respawn = Game.Server.Data.AsteroidRespawnSeconds;
            Game.Server.Data.AsteroidRespawnSeconds = 2f;
            try
            {
                string log = Game.Logged(() =>
                {
                    EntityInfo asteroid = EnterAndLockNearestAsteroid();
                    var view = asteroid.GetComponent<HarvestableEntityView>();
                    int asteroidId = AsteroidIdOf(asteroid);
                    Game.Server.World.SetAsteroidRemaining(asteroidId, 0.5f);
                    Game.Do("click ABtn", "click ActionBar_M6");
                    Assert.True(Game.WaitFor(() => view.IsDepleted), "the asteroid was not depleted");
                    Assert.False(asteroid.IsRadarContact);
                    Assert.Null(RadarUI.Instance.GetLockedTarget());
                    Assert.Equal(0.5f, CargoUsed(), 3);
                    Assert.True(Game.WaitFor(() => !view.IsDepleted, 5f), "the asteroid did not come back");
                    Assert.True(asteroid.CanHarvest);
                });
                Assert.Matches(@"\[Harvest\] Asteroid #\d+ depleted — \+0\.50 m³", log);
            }
            finally
            {
                Game.Server.Data.AsteroidRespawnSeconds = respawn;
            }
        }

        [Fact]
        public void DynamicAsteroid_AddedAndRemovedAtRunTime()
        {
            Game.EnterSector();
            // SpawnEvents registers the dynamic-asteroid handlers on the session's client at its once-a-second poll (game time).
            float entered = Time.time;
            Game.WaitFor(() => Time.time > entered + 1.1f);
            int asteroidId = Game.Server.World.SpawnDynamicAsteroid(Net.PlayerId, 250f);
            GameObject rock = null;
            Assert.True(Game.WaitFor(() => (rock = Game.Active("DynamicAsteroid_" + asteroidId)) != null), "the dynamic asteroid did not appear");
            var info = rock.GetComponent<EntityInfo>();
            Assert.Equal(AsteroidEntityIds.ToEntityId(asteroidId), info.NetworkEntityId);
            Assert.True(info.CanHarvest);
            Assert.NotNull(rock.GetComponent<HarvestableEntityView>());
            Assert.Equal(250f, Vector3.Distance(rock.transform.position, PlayerTracker.Instance.LocalPlayer.transform.position), 0);

            Game.Server.World.DespawnDynamicAsteroid(asteroidId);
            Assert.True(Game.WaitFor(() => rock == null), "the dynamic asteroid was not removed");
        }

        private static readonly ModuleStats Miner = new ModuleStats { HarvestSpeed = 12f, WeaponRange = 500f, EnergyConsumptionActive = 1f };
        private static readonly CombatVec3 Origin = new CombatVec3(0, 0, 0), Ahead = new CombatVec3(0, 0, 1);

        private static WeaponGateFailure Gate(ModuleStats stats, float distance, bool aimed, float energy, bool cargoFull)
        {
            var target = aimed ? new CombatVec3(0, 0, distance) : new CombatVec3(distance, 0, 0);
            return HarvestGateEvaluator.Evaluate(stats, Origin, Origin, Ahead, target, energy, cargoFull).Failure;
        }

        [Fact]
        public void HarvestGates_InOrder_MiningTool_Range_Cone_Energy_Cargo()
        {
            Assert.Equal(WeaponGateFailure.InvalidWeapon, Gate(null, 10f, true, 100f, false));
            Assert.Equal(WeaponGateFailure.InvalidWeapon, Gate(new ModuleStats { BaseDamage = 25f, WeaponRange = 800f }, 10f, true, 100f, false));
            Assert.Equal(WeaponGateFailure.OutOfRange, Gate(Miner, 501f, false, 0f, true));
            Assert.Equal(WeaponGateFailure.NotAligned, Gate(Miner, 500f, false, 0f, true));
            Assert.Equal(WeaponGateFailure.InsufficientEnergy, Gate(Miner, 500f, true, 0.5f, true));
            Assert.Equal(WeaponGateFailure.CargoFull, Gate(Miner, 500f, true, 1f, true));
            var pass = HarvestGateEvaluator.Evaluate(Miner, Origin, Origin, Ahead, new CombatVec3(0, 0, 100f), 1f, false);
            Assert.True(pass.CanFire);
            Assert.Equal(WeaponGateFailure.None, pass.Failure);

            // The cone is 18° either side of the aim.
            float rad = (HarvestConstants.DefaultConeHalfAngleDeg - 1f) * Mathf.Deg2Rad;
            Assert.True(HarvestGateEvaluator.Evaluate(Miner, Origin, Origin, Ahead, new CombatVec3(100f * Mathf.Sin(rad), 0, 100f * Mathf.Cos(rad)), 1f, false).CanFire);
            rad = (HarvestConstants.DefaultConeHalfAngleDeg + 1f) * Mathf.Deg2Rad;
            Assert.False(HarvestGateEvaluator.Evaluate(Miner, Origin, Origin, Ahead, new CombatVec3(100f * Mathf.Sin(rad), 0, 100f * Mathf.Cos(rad)), 1f, false).CanFire);

            // A miner with no range of its own reaches the default mining range.
            var noRange = new ModuleStats { HarvestSpeed = 12f, EnergyConsumptionActive = 1f };
            Assert.Equal(HarvestConstants.DefaultMiningRangeMeters, HarvestGateEvaluator.ResolveMiningRange(noRange));
            Assert.Equal(WeaponGateFailure.CargoFull, Gate(noRange, HarvestConstants.DefaultMiningRangeMeters, true, 1f, true));
        }

        [Fact]
        public void AsteroidEntityIds_AsteroidsAreTheNegativeIds()
        {
            Assert.Equal(-451, AsteroidEntityIds.ToEntityId(451));
            Assert.True(AsteroidEntityIds.TryParseEntityId(-451, out int asteroidId));
            Assert.Equal(451, asteroidId);
            Assert.False(AsteroidEntityIds.TryParseEntityId(7, out _));
            Assert.False(AsteroidEntityIds.TryParseEntityId(0, out _));

            // Only a successful action on an asteroid id that yielded ore is a harvest hit.
            Assert.True(new ShipActionResult { Success = true, TargetEntityId = -451, DamageDealt = 1f }.HasHarvestHit);
            Assert.False(new ShipActionResult { Success = false, Error = ShipActionError.CargoFull, TargetEntityId = -451, DamageDealt = 1f }.HasHarvestHit);
            Assert.False(new ShipActionResult { Success = true, TargetEntityId = 100000, DamageDealt = 1f }.HasHarvestHit);
            Assert.False(new ShipActionResult { Success = true, TargetEntityId = -451, DamageDealt = 0f }.HasHarvestHit);
        }
    }
}
