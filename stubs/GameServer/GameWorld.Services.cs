// Stand-in for the game's servers: station services (store, repair, crafting), combat, mining,
// rockets, loot boxes, destruction and reconstruction.
using System;
using System.Collections.Generic;
using System.Linq;
using VelteDor.Shared.Combat;
using VelteDor.Shared.Crafting;
using VelteDor.Shared.DropDestruction;
using VelteDor.Shared.Gameplay;
using VelteDor.Shared.Items;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Stubs.GameServer
{
    public sealed partial class GameWorld
    {
        private const float RangeSlack = 1.15f;
        private readonly Dictionary<int, AsteroidState> _asteroids = new Dictionary<int, AsteroidState>();
        private readonly List<RocketFlight> _rockets = new List<RocketFlight>();
        private readonly Dictionary<string, List<StoreData>> _storeByStation = new Dictionary<string, List<StoreData>>();
        private readonly Dictionary<string, long> _moduleCooldowns = new Dictionary<string, long>();
        private int _nextRocketId = 1;
        private const int FirstDynamicAsteroidId = 1001;
        private int _nextDynamicAsteroidId = FirstDynamicAsteroidId;
        private long _nextDynamicAsteroidMs;

        private sealed class AsteroidState
        {
            public AsteroidData Data;
            public float Remaining;
            public float Capacity;
            public long RespawnAtMs;
            public long ExpiresAtMs;
            public int MaterialId;
        }

        private sealed class RocketFlight
        {
            public int Id;
            public Session Shooter;
            public int TargetId;
            public int AmmoId;
            public float Damage;
            public float Radius;
            public long DetonateAtMs;
        }

        private bool DispatchServices(Session s, object msg)
        {
            switch (msg)
            {
                case StoreCatalogRequest r: HandleStoreCatalog(s, r); return true;
                case PurchaseStoreItemPacket r: HandlePurchase(s, r); return true;
                case SellStoreItemPacket r: HandleSell(s, r); return true;
                case SellStoreItemsBatchPacket r: HandleSellBatch(s, r); return true;
                case RepairRequestPacket r: HandleRepair(s, r); return true;
                case CraftingStateRequest r: s.Peer.Send(Wire.Encode(NetMsgId.CraftingStatePacket, CraftingState(s.Profile, string.Empty))); return true;
                case ResearchStartRequest r: HandleResearch(s, r); return true;
                case CraftModuleRequest r: HandleCraft(s, r); return true;
                case ShipActionRequest r: HandleShipAction(s, r); return true;
                case RequestRocketMagazines _: SendMagazines(s); return true;
                case LoadModuleAmmoRequest r: HandleLoadAmmo(s, r); return true;
                case LootBoxContentsGetRequest r: HandleLootContents(s, r); return true;
                case LootBoxInteractRequest r: HandleLootInteract(s, r); return true;
                case PlayerReconstructRequest r: HandleReconstruct(s, r); return true;
            }
            return DispatchHangar(s, msg) || DispatchSocial(s, msg) || DispatchGm(s, msg);
        }

        // ───────────────────────── store ─────────────────────────

        private List<StoreData> Listings(string stationId)
        {
            var st = _data.Station(stationId);
            if (st == null) return null;
            if (!_storeByStation.TryGetValue(st.Id, out var list))
            {
                list = _data.Store.Select(x => new StoreData { Id = x.Id, Price = x.Price, Units = x.Units }).ToList();
                _storeByStation[st.Id] = list;
            }
            return list;
        }

        private static List<StoreListingDto> ToDtos(List<StoreData> list) => list.Select(x => new StoreListingDto { DefinitionId = x.Id, PriceCredits = x.Price, Units = x.Units }).ToList();

        private bool HasService(string stationId, string service)
        {
            var st = _data.Station(stationId);
            return st != null && st.Services.Any(x => string.Equals(x, service, StringComparison.OrdinalIgnoreCase));
        }

        private void HandleStoreCatalog(Session s, StoreCatalogRequest r)
        {
            var list = HasService(r.ServiceProviderId, "Store") ? Listings(r.ServiceProviderId) : null;
            s.Peer.Send(Wire.Encode(NetMsgId.StoreCatalogResponse, new StoreCatalogResponse
            {
                ServiceProviderId = r.ServiceProviderId ?? string.Empty,
                Listings = list == null ? new List<StoreListingDto>() : ToDtos(list),
                Error = list == null ? "This station has no store." : null,
            }));
        }

        private bool PaysCredits(Session s) => (s.Profile.Cheats & GmCheatFlags.CreditsExempt) == 0 || s.Role < (int)UserRole.GameMaster;

        private void HandlePurchase(Session s, PurchaseStoreItemPacket r)
        {
            var p = s.Profile;
            string error = null;
            int units = Math.Max(1, r.Units);
            var listing = HasService(r.ServiceProviderId, "Store") ? Listings(r.ServiceProviderId)?.FirstOrDefault(x => x.Id == r.DefinitionId) : null;
            long cost = 0;
            if (listing == null) error = "That item is not sold here.";
            else
            {
                cost = StoreCost(listing, units);
                if (PaysCredits(s) && Credits(p) < cost) error = $"Not enough credits ({Credits(p)} of {cost}).";
                else if (!Fits(p, p.DefaultStorageId, r.DefinitionId, units)) error = "Not enough room in your storage.";
            }
            if (error == null)
            {
                if (PaysCredits(s)) TakeItem(p, 1, (int)cost, p.DefaultStorageId);
                AddItem(p, p.DefaultStorageId, r.DefinitionId, units);
            }
            s.Peer.Send(Wire.Encode(NetMsgId.PurchaseStoreItemResult, new PurchaseStoreItemResult { Success = error == null, Error = error, RequestId = r.RequestId, DefinitionId = r.DefinitionId, Units = error == null ? units : 0 }));
            SendInventory(s);
        }

        /// <summary>A stack sells for its base value per unit, rounded half to even as the store screen shows it.</summary>
        private int SellValue(int defId, int units)
        {
            var def = _data.Item(defId);
            if (def == null || defId == 1) return 0;
            return (int)Math.Round(def.BaseValue * Math.Max(1, units), MidpointRounding.ToEven);
        }

        /// <summary>Sells part of a stack; returns the credits or an error.</summary>
        private string SellLine(Session s, string storageId, string stackId, int units, out int credits, out int defId)
        {
            credits = 0;
            defId = 0;
            var p = s.Profile;
            var stack = p.Items.FirstOrDefault(i => i.InstanceId == stackId && (string.IsNullOrEmpty(storageId) || i.StorageId == storageId));
            if (stack == null) return "That stack is gone.";
            if (stack.DefinitionId == 1) return "Credits cannot be sold.";
            units = units <= 0 ? stack.Quantity : Math.Min(units, stack.Quantity);
            defId = stack.DefinitionId;
            credits = SellValue(defId, units);
            stack.Quantity -= units;
            if (stack.Quantity == 0) p.Items.Remove(stack);
            AddItem(p, p.DefaultStorageId, 1, credits);
            return null;
        }

        private void HandleSell(Session s, SellStoreItemPacket r)
        {
            int credits = 0, defId = 0;
            string error = "This station has no store.";
            if (HasService(r.ServiceProviderId, "Store"))
                error = SellLine(s, r.SourceStorageId, r.StackInstanceId, r.Units, out credits, out defId);
            s.Peer.Send(Wire.Encode(NetMsgId.SellStoreItemResult, new SellStoreItemResult { Success = error == null, Error = error, RequestId = r.RequestId ?? string.Empty, DefinitionId = defId, Units = error == null ? r.Units : 0, CreditsGranted = credits }));
            SendInventory(s);
        }

        private void HandleSellBatch(Session s, SellStoreItemsBatchPacket r)
        {
            string error = HasService(r.ServiceProviderId, "Store") ? null : "This station has no store.";
            var lines = r.Items ?? new List<SellStoreItemLineDto>();
            if (error == null)
            {
                // The whole batch is priced first; it sells only if every stack is there and the
                // total is what the player was shown.
                int quoted = 0;
                foreach (var line in lines)
                {
                    var stack = s.Profile.Items.FirstOrDefault(i => i.InstanceId == line.StackInstanceId && (string.IsNullOrEmpty(line.SourceStorageId) || i.StorageId == line.SourceStorageId));
                    if (stack == null) { error = "A stack in the batch is gone."; break; }
                    if (stack.DefinitionId == 1) { error = "Credits cannot be sold."; break; }
                    quoted += SellValue(stack.DefinitionId, line.Units <= 0 ? stack.Quantity : Math.Min(line.Units, stack.Quantity));
                }
                if (error == null && lines.Count == 0) error = "Nothing to sell.";
                if (error == null && r.ExpectedCredits > 0 && quoted != r.ExpectedCredits) error = $"Prices changed: the batch is now worth {quoted} credits.";
            }
            int total = 0, stacks = 0;
            if (error == null)
            {
                foreach (var line in lines)
                {
                    if (SellLine(s, line.SourceStorageId, line.StackInstanceId, line.Units, out int c, out _) == null)
                    {
                        total += c;
                        stacks++;
                    }
                }
            }
            s.Peer.Send(Wire.Encode(NetMsgId.SellStoreItemsBatchResult, new SellStoreItemsBatchResult { Success = error == null, Error = error, RequestId = r.RequestId ?? string.Empty, CreditsGranted = total, StacksSold = stacks }));
            SendInventory(s);
        }

        // ───────────────────────── repair ─────────────────────────

        private void HandleRepair(Session s, RepairRequestPacket r)
        {
            var st = s.Stats;
            string error = null;
            float missing = (st.MaxStructure - st.CurrentStructure) + (st.MaxShield - st.CurrentShield);
            // A repair is a flat price, as the repair screen asks.
            int cost = _data.RepairPrice;
            if (!HasService(r.ServiceProviderId, "Repair")) error = "This station has no repair service.";
            else if (s.Dead) error = "Reconstruct your ship first.";
            else if (missing <= 0.01f) error = "Your ship needs no repair.";
            else if (PaysCredits(s) && Credits(s.Profile) < cost) error = $"Repair costs {cost} credits.";
            if (error == null)
            {
                if (PaysCredits(s)) TakeItem(s.Profile, 1, cost, s.Profile.DefaultStorageId);
                st.CurrentStructure = st.MaxStructure;
                st.CurrentShield = st.MaxShield;
            }
            s.Peer.Send(Wire.Encode(NetMsgId.RepairResponse, new RepairResponsePacket { Success = error == null, Error = error ?? string.Empty }));
            SendStats(s);
            SendInventory(s);
        }

        // ───────────────────────── crafting ─────────────────────────

        private CraftingStatePacket CraftingState(Profile p, string error) => new CraftingStatePacket
        {
            ServerTimeMsUtc = Wire.NowMs(),
            UnlockedModuleDefinitionIds = p.Unlocked.OrderBy(x => x).ToList(),
            ActiveResearchModuleDefinitionId = p.ResearchDefinitionId,
            ActiveResearchCompletionMsUtc = p.ResearchCompletesMs,
            ErrorMessage = error ?? string.Empty,
        };

        private void CompleteResearch(long now)
        {
            foreach (var p in _profiles.Values)
            {
                if (p.ResearchDefinitionId == 0 || now < p.ResearchCompletesMs) continue;
                p.Unlocked.Add(p.ResearchDefinitionId);
                p.ResearchDefinitionId = 0;
                p.ResearchCompletesMs = 0;
                foreach (var s in _sessions.Values.Where(x => x.Profile == p))
                    s.Peer.Send(Wire.Encode(NetMsgId.CraftingStatePacket, CraftingState(p, string.Empty)));
            }
        }

        private void HandleResearch(Session s, ResearchStartRequest r)
        {
            var p = s.Profile;
            string error = null;
            var stack = p.Items.FirstOrDefault(i => i.InstanceId == r.StackInstanceId);
            var def = stack == null ? null : _data.Item(stack.DefinitionId);
            if (!HasService(r.ServiceProviderId, "Crafting")) error = "This station has no crafting service.";
            else if (def == null) error = "That item is gone.";
            else if (!CraftingConstants.IsResearchableModule(def)) error = "That item cannot be researched.";
            else if (p.Unlocked.Contains(def.Id)) error = $"{def.Name} is already researched.";
            else if (p.ResearchDefinitionId != 0) error = "Research is already running.";
            if (error == null)
            {
                stack.Quantity -= 1;
                if (stack.Quantity == 0) p.Items.Remove(stack);
                p.ResearchDefinitionId = def.Id;
                p.ResearchCompletesMs = Wire.NowMs() + (long)(Math.Max(1f, def.ResearchValue) * 1000);
            }
            s.Peer.Send(Wire.Encode(NetMsgId.ResearchStartResponse, new ResearchStartResponse { Success = error == null, RequestId = r.RequestId ?? string.Empty, ErrorMessage = error ?? string.Empty, State = CraftingState(p, error) }));
            if (error == null) SendInventory(s);
        }

        private void HandleCraft(Session s, CraftModuleRequest r)
        {
            var p = s.Profile;
            string error = null;
            bool sizeOk = ModuleCraftScaleUtility.TryNormalizeScaleIndex(r.ScaleIndex, out int scale);
            var recipe = _data.Recipes.FirstOrDefault(x => x.Id == r.ModuleDefinitionId);
            var def = _data.Item(r.ModuleDefinitionId);
            if (!HasService(r.ServiceProviderId, "Crafting")) error = "This station has no crafting service.";
            else if (!sizeOk) error = "Unknown module size.";
            else if (def == null || recipe == null) error = "There is no recipe for that module.";
            else if (!p.Unlocked.Contains(def.Id)) error = $"Research {def.Name} first.";
            else
            {
                var missing = recipe.Ingredients.Where(g => CountItem(p, g.Id) < g.Units * scale).Select(g => $"{g.Units * scale - CountItem(p, g.Id)} {_data.Item(g.Id)?.Name ?? "#" + g.Id}").ToList();
                if (missing.Count > 0) error = "Missing " + string.Join(", ", missing) + ".";
                else if (CraftingConstants.BetaCraftMode && PaysCredits(s) && Credits(p) < 1) error = "Crafting costs 1 credit.";
                else if (!Fits(p, p.DefaultStorageId, def.Id, 1)) error = "Not enough room in your storage.";
            }
            if (error == null)
            {
                foreach (var g in recipe.Ingredients) TakeItem(p, g.Id, g.Units * scale);
                // Beta rules: every crafted unit also costs one credit.
                if (CraftingConstants.BetaCraftMode && PaysCredits(s)) TakeItem(p, 1, 1, p.DefaultStorageId);
                // A bigger size takes that many times the materials; the module carries its size tag.
                AddItem(p, p.DefaultStorageId, def.Id, 1, ModuleCraftScaleUtility.BuildMetaTag(scale));
            }
            s.Peer.Send(Wire.Encode(NetMsgId.CraftModuleResponse, new CraftModuleResponse { Success = error == null, RequestId = r.RequestId ?? string.Empty, ErrorMessage = error ?? string.Empty }));
            SendInventory(s);
        }

        // ───────────────────────── asteroids ─────────────────────────

        private void SeedAsteroids()
        {
            foreach (var a in AsteroidGenerator.Generate(_data.SectorSeed))
            {
                float cap = HarvestConstants.AsteroidCapacityM3 * Math.Max(0.1f, a.Scale);
                _asteroids[a.Id] = new AsteroidState { Data = a, Remaining = cap, Capacity = cap, MaterialId = a.TypeId % 2 == 0 ? 18 : 19 };
            }
        }

        /// <summary>Now and then a rock drifts in near a pilot and, after its lifetime, drifts out again.</summary>
        private void UpdateDynamicAsteroids(long now)
        {
            foreach (var a in _asteroids.Values.Where(x => x.ExpiresAtMs > 0 && now > x.ExpiresAtMs).ToList())
                DespawnAsteroid(a.Data.Id);
            if (_sessions.Count == 0 || _data.DynamicAsteroidIntervalSeconds <= 0) return;
            if (_nextDynamicAsteroidMs == 0) _nextDynamicAsteroidMs = now + (long)(_data.DynamicAsteroidIntervalSeconds * 1000);
            if (now < _nextDynamicAsteroidMs) return;
            _nextDynamicAsteroidMs = now + (long)(_data.DynamicAsteroidIntervalSeconds * 1000);
            var near = _sessions.Values.Where(x => !x.Dead).ToList();
            if (near.Count > 0) SpawnAsteroidNear(near[_rng.Next(near.Count)].Position, 300f + (float)_rng.NextDouble() * 300f);
        }

        private AsteroidData SpawnAsteroidNear(Vec3f center, float distance)
        {
            double theta = _rng.NextDouble() * 2 * Math.PI, phi = Math.Acos(2 * _rng.NextDouble() - 1);
            var pos = new Vec3f(center.X + distance * (float)(Math.Sin(phi) * Math.Cos(theta)), center.Y + distance * (float)(Math.Sin(phi) * Math.Sin(theta)), center.Z + distance * (float)Math.Cos(phi));
            var data = new AsteroidData { Id = _nextDynamicAsteroidId++, Position = pos, Rotation = new Quatf(0, 0, 0, 1), Scale = AsteroidGenerator.RollScale(_rng), TypeId = _rng.Next(0, 9) };
            long expires = Wire.NowMs() + (long)(_data.DynamicAsteroidLifetimeSeconds * 1000);
            float cap = HarvestConstants.AsteroidCapacityM3 * data.Scale;
            _asteroids[data.Id] = new AsteroidState { Data = data, Remaining = cap, Capacity = cap, ExpiresAtMs = expires, MaterialId = data.TypeId % 2 == 0 ? 18 : 19 };
            Broadcast(Wire.Encode(NetMsgId.DynamicAsteroidSpawned, new DynamicAsteroidSpawned { Asteroid = data, ExpiresUtcMs = expires }));
            Log.Info("Game", $"Dynamic asteroid {data.Id} spawned at ({pos.X:F0}, {pos.Y:F0}, {pos.Z:F0})");
            return data;
        }

        /// <summary>What <paramref name="units"/> of a listing cost: its price is for its own pack of units.</summary>
        private static int StoreCost(StoreData listing, int units) => (int)Math.Ceiling(units * (double)listing.Price / Math.Max(1, listing.Units));

        private void DespawnAsteroid(int asteroidId)
        {
            if (!_asteroids.Remove(asteroidId)) return;
            Broadcast(Wire.Encode(NetMsgId.DynamicAsteroidRemoved, new DynamicAsteroidRemoved { AsteroidId = asteroidId }));
        }

        /// <summary>The operator's hand (and the tests'): a dynamic asteroid this far from a player; its id, or 0 with no such player.</summary>
        public int SpawnDynamicAsteroid(int playerId, float distance)
        {
            lock (_gate) return _sessions.TryGetValue(playerId, out var s) ? SpawnAsteroidNear(s.Position, distance).Id : 0;
        }

        /// <summary>The operator's hand (and the tests'): removes a dynamic asteroid before its time.</summary>
        public void DespawnDynamicAsteroid(int asteroidId)
        {
            lock (_gate) DespawnAsteroid(asteroidId);
        }

        /// <summary>The operator's hand (and the tests'): leaves an asteroid with this much ore (m³).</summary>
        public void SetAsteroidRemaining(int asteroidId, float m3)
        {
            lock (_gate)
            {
                if (!_asteroids.TryGetValue(asteroidId, out var a)) return;
                a.Remaining = Math.Min(m3, a.Capacity);
                a.RespawnAtMs = 0;
            }
        }

        /// <summary>The operator's hand (and the tests'): fills a player's ship cargo with stone until freeM3 is left.</summary>
        public void FillShipCargo(int playerId, float freeM3)
        {
            lock (_gate)
            {
                if (!_sessions.TryGetValue(playerId, out var s)) return;
                var p = s.Profile;
                string cargo = p.ActiveShip?.CargoStorageId ?? p.DefaultStorageId;
                float per = _data.VolumeOf(HarvestConstants.TutorialAsteroidMaterialDefinitionId);
                AddItem(p, cargo, HarvestConstants.TutorialAsteroidMaterialDefinitionId, (int)Math.Floor((p.Storages[cargo].Capacity - UsedVolume(p, cargo) - freeM3) / per + 0.0001f));
                SendInventory(s);
            }
        }

        // ───────────────────────── ship actions ─────────────────────────

        private ShipActionResult Result(Session s, ShipActionRequest r, ShipActionError error)
        {
            FillDynamicStats(s);
            var st = s.Stats;
            return new ShipActionResult
            {
                RequestId = r.RequestId,
                Success = error == ShipActionError.None,
                Error = error,
                EnergyCurrentMj = s.Energy,
                EnergyCapacityMj = st.EnergyCapacity,
                StructureCurrent = st.CurrentStructure,
                StructureMax = st.MaxStructure,
                ShieldCurrent = st.CurrentShield,
                ShieldMax = st.MaxShield,
                TargetEntityId = r.TargetEntityId,
                Current_Heat = s.Heat,
                Thermal_Capacity = st.Thermal_Capacity,
                Net_Heat_Rate = st.Net_Heat_Rate,
                ThermalState = ThermalOf(s.Heat, st.Thermal_Capacity),
            };
        }

        private void HandleShipAction(Session s, ShipActionRequest r)
        {
            ShipActionResult res;
            if (s.Dead) res = Result(s, r, ShipActionError.NotReady);
            else switch (r.Action)
            {
                case ShipActionType.WeaponFire: res = Fire(s, r); break;
                case ShipActionType.Harvest: res = Harvest(s, r); break;
                case ShipActionType.TutorialAsteroidSpawn: res = SpawnTutorialAsteroid(s, r); break;
                default: res = Result(s, r, ShipActionError.InvalidAction); break;
            }
            s.Peer.Send(Wire.Encode(NetMsgId.ShipActionResult, res));
        }

        private ModuleStats InstalledModule(Session s, string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            bool installed = ShipVisualDNA.DecodeModules(s.Profile.ActiveShip?.Dna ?? "").Any(m => string.Equals(m.PrefabName, name, StringComparison.OrdinalIgnoreCase));
            return installed ? _data.ItemByName(name)?.ModuleStats : null;
        }

        /// <summary>Position, current structure and display name of anything that can be shot.</summary>
        private bool TryTarget(int id, out Vec3f pos, out string name)
        {
            pos = default;
            name = string.Empty;
            if (_sessions.TryGetValue(id, out var t) && !t.Dead) { pos = t.Position; name = t.Name; return true; }
            if (_entities.TryGetValue(id, out var e) && !e.Dead && !e.IsLootBox) { pos = e.Position; name = e.Name; return true; }
            return false;
        }

        private ShipActionResult Fire(Session s, ShipActionRequest r)
        {
            var mod = InstalledModule(s, r.ModuleName);
            if (mod == null || !mod.IsWeapon()) return Result(s, r, ShipActionError.UnknownModule);
            if (!TryTarget(r.TargetEntityId, out var tpos, out var tname)) return Result(s, r, ShipActionError.NoTarget);
            if (r.TargetEntityId == s.PlayerId) return Result(s, r, ShipActionError.TargetInvalid);
            if (Dist(s.Position, tpos) > Math.Max(mod.WeaponRange, 50f) * RangeSlack) return Result(s, r, ShipActionError.OutOfRange);
            // A directional weapon fires along the aim the client sends (none sent: not checked), with the slack of a moving target.
            var aim = new CombatVec3(r.AimForwardX, r.AimForwardY, r.AimForwardZ);
            if (mod.IsDirectionalWeapon() && aim.Length > 0.5f
                && CombatVec3.AngleDeg(aim, new CombatVec3(tpos.X - r.AimOriginX, tpos.Y - r.AimOriginY, tpos.Z - r.AimOriginZ)) > WeaponConstants.DirectionalConeHalfAngleDeg * RangeSlack + 5f)
                return Result(s, r, ShipActionError.NotAligned);
            if (InSafeZone(s.Position) || (_sessions.ContainsKey(r.TargetEntityId) && InSafeZone(tpos))) return Result(s, r, ShipActionError.InSafeZone);
            if (s.Stats.Thermal_Capacity > 0 && s.Heat >= s.Stats.Thermal_Capacity) return Result(s, r, ShipActionError.Overheated);

            long now = Wire.NowMs();
            string key = s.PlayerId + "|" + RocketMagazineKey(r);
            float interval = mod.FireRate > 0 ? 1000f / mod.FireRate : 500f;
            // The client paces its own shots; a fifth of the interval absorbs frame and network jitter.
            if (_moduleCooldowns.TryGetValue(key, out long ready) && now < ready - (long)(interval * 0.2f)) return Result(s, r, ShipActionError.Cooldown);
            int shots = Math.Max(1, r.ClusterCount);
            float energy = mod.EnergyConsumptionActive * shots;
            if (s.Energy < energy) return Result(s, r, ShipActionError.InsufficientEnergy);

            bool unlimited = (s.Profile.Cheats & GmCheatFlags.UnlimitedAmmunition) != 0 && s.Role >= (int)UserRole.GameMaster;
            ShipActionResult res;
            if (mod.HasMagazine())
            {
                // Launchers fire a loaded round; the rocket flies and detonates later.
                if (!s.Profile.Magazines.TryGetValue(RocketMagazineKey(r), out var mag) || (mag.Rounds == 0 && !unlimited)) return Result(s, r, ShipActionError.NoAmmo);
                if (mag.ReloadEndsMs > now) return Result(s, r, ShipActionError.Reloading);
                if (!unlimited) mag.Rounds--;
                var ammo = _data.Item(mag.AmmoDefinitionId)?.ModuleStats;
                float speed = ammo?.ProjectileSpeed > 0 ? ammo.ProjectileSpeed : 150f;
                float life = ammo?.ProjectileLifetime > 0 ? ammo.ProjectileLifetime : 10f;
                var fwd = new Vec3f(r.AimForwardX, r.AimForwardY, r.AimForwardZ);
                var rocket = new RocketFlight { Id = _nextRocketId++, Shooter = s, TargetId = r.TargetEntityId, AmmoId = mag.AmmoDefinitionId, Damage = (ammo?.BaseDamage ?? 0) + mod.BaseDamage, Radius = ammo?.EffectRadius ?? 0, DetonateAtMs = now + (long)(Math.Min(life, Dist(s.Position, tpos) / speed) * 1000) };
                _rockets.Add(rocket);
                Broadcast(Wire.Encode(NetMsgId.RocketLaunch, new RocketLaunch { RocketId = rocket.Id, ShooterEntityId = s.PlayerId, TargetEntityId = r.TargetEntityId, AmmoDefinitionId = mag.AmmoDefinitionId, Origin = s.Position, Forward = fwd, CruiseSpeed = speed, LifetimeSeconds = life, BoostSpeed = speed * 1.5f }));
                res = Result(s, r, ShipActionError.None);
                res.RoundsLoaded = mag.Rounds;
                res.WeaponFiredCount = 1;
                SendMagazines(s);
            }
            else
            {
                int ammoId = 0;
                float bonus = 0;
                if (mod.AcceptedAmmunition != null && mod.AcceptedAmmunition.Length > 0)
                {
                    var ammoDef = r.AmmoDefinitionId != 0 ? _data.Item(r.AmmoDefinitionId) : mod.AcceptedAmmunition.Select(n => _data.ItemByName(n)).FirstOrDefault(d => d != null && CountItem(s.Profile, d.Id) > 0);
                    if (ammoDef == null || !mod.AcceptsAmmunitionName(ammoDef.Name)) return Result(s, r, ShipActionError.NoAmmo);
                    // The ammunition the client names is taken from the ship's cargo.
                    string from = r.AmmoDefinitionId != 0 ? s.Profile.ActiveShip?.CargoStorageId : null;
                    if (!unlimited && !TakeItem(s.Profile, ammoDef.Id, shots, from)) return Result(s, r, ShipActionError.NoAmmo);
                    ammoId = ammoDef.Id;
                    bonus = ammoDef.ModuleStats?.DamageBonus ?? 0;
                    if (!unlimited) SendInventory(s);
                }
                res = Result(s, r, ShipActionError.None);
                float dealt = Damage(s, r.TargetEntityId, (mod.BaseDamage + bonus) * shots, out bool destroyed);
                res.DamageDealt = dealt;
                res.TargetDestroyed = destroyed;
                res.WeaponFiredCount = (byte)Math.Min(255, shots);
                res.WeaponHitMask = (uint)((1L << Math.Min(31, shots)) - 1);
                s.FireAmmo = ammoId;
                Broadcast(Wire.Encode(NetMsgId.WeaponShotBroadcast, new WeaponShotBroadcast { AttackerPlayerId = s.PlayerId, TargetEntityId = r.TargetEntityId, AmmoDefinitionId = ammoId, Origin = new Vec3f(r.AimOriginX, r.AimOriginY, r.AimOriginZ), Origins = Array.Empty<Vec3f>(), TargetPosition = tpos }), s);
            }

            _moduleCooldowns[key] = now + (long)interval;
            s.Energy -= energy;
            s.Heat += mod.Heat_Generation_Active * shots;
            s.LastFireMs = now;
            s.WeaponFireSeq++;
            s.FireTarget = r.TargetEntityId;
            FillTarget(res, r.TargetEntityId, tname);
            var after = Result(s, r, ShipActionError.None);
            res.EnergyCurrentMj = after.EnergyCurrentMj;
            res.Current_Heat = after.Current_Heat;
            res.ThermalState = after.ThermalState;
            return res;
        }

        private static string RocketMagazineKey(ShipActionRequest r)
        {
            if (r.DnaModuleIndices == null || r.DnaModuleIndices.Length == 0) return r.ModuleName ?? string.Empty;
            return (r.ModuleName ?? string.Empty) + "|" + string.Join(",", r.DnaModuleIndices.Select(b => b.ToString()));
        }

        private bool InSafeZone(Vec3f pos) => false;

        private void FillTarget(ShipActionResult res, int id, string name)
        {
            res.TargetDisplayName = name ?? string.Empty;
            if (_sessions.TryGetValue(id, out var t))
            {
                res.TargetStructureCurrent = t.Stats.CurrentStructure;
                res.TargetStructureMax = t.Stats.MaxStructure;
                res.TargetShieldCurrent = t.Stats.CurrentShield;
                res.TargetShieldMax = t.Stats.MaxShield;
            }
            else if (_entities.TryGetValue(id, out var e))
            {
                res.TargetStructureCurrent = e.Structure;
                res.TargetStructureMax = e.StructureMax;
                res.TargetShieldCurrent = e.Shield;
                res.TargetShieldMax = e.ShieldMax;
            }
        }

        /// <summary>Hits a player's ship as another's shots would (the console's hurt and tests stand in for a fight).</summary>
        public float DamagePlayer(int playerId, float amount)
        {
            lock (_gate) return Damage(null, playerId, amount, out _);
        }

        /// <summary>Applies damage to shield, then structure; destroys the target at zero. Returns the damage taken.</summary>
        private float Damage(Session attacker, int targetId, float amount, out bool destroyed)
        {
            destroyed = false;
            if (amount <= 0) return 0;
            if (_sessions.TryGetValue(targetId, out var t))
            {
                if (t.Dead) return 0;
                bool indestructible = (t.Profile.Cheats & GmCheatFlags.Indestructible) != 0 && t.Role >= (int)UserRole.GameMaster;
                float toShield = Math.Min(t.Stats.CurrentShield, amount);
                t.Stats.CurrentShield -= toShield;
                float toStructure = Math.Min(t.Stats.CurrentStructure, amount - toShield);
                if (!indestructible) t.Stats.CurrentStructure -= toStructure;
                t.LastFireMs = Wire.NowMs();
                t.Peer.Send(Wire.Encode(NetMsgId.UnderAttackNotify, new UnderAttackNotify { TargetPlayerId = t.PlayerId, AttackerEntityId = attacker?.PlayerId ?? 0, AttackerName = attacker?.Name ?? string.Empty }));
                SendStats(t);
                if (t.Stats.CurrentStructure <= 0.001f)
                {
                    destroyed = true;
                    DestroyPlayer(t);
                }
                return toShield + toStructure;
            }
            if (_entities.TryGetValue(targetId, out var e) && !e.Dead)
            {
                float toShield = Math.Min(e.Shield, amount);
                e.Shield -= toShield;
                float toStructure = Math.Min(e.Structure, amount - toShield);
                e.Structure -= toStructure;
                if (e.Structure <= 0.001f)
                {
                    destroyed = true;
                    DestroyEntity(e, attacker);
                }
                return toShield + toStructure;
            }
            return 0;
        }

        private void DestroyEntity(WorldEntity e, Session killer)
        {
            e.Dead = true;
            e.Structure = 0;
            e.Shield = 0;
            var drops = RollDrops(e.DropTableId);
            if (drops.Count > 0)
                SpawnLootBox(LootBoxSpawnHelper.ComputeSpawnPosition(e.Position, LootBoxConstants.SpawnOffsetDistanceMeters, _rng), killer?.PlayerId ?? 0, drops);
            if (e.RespawnSeconds > 0) e.RespawnAtMs = Wire.NowMs() + (long)(e.RespawnSeconds * 1000);
            else _entities.Remove(e.Id);
            Log.Info("Game", $"{e.Name} #{e.Id} destroyed by {killer?.Name ?? "?"}; {drops.Count} drop(s)");
        }

        private List<ItemUnits> RollDrops(string tableId)
        {
            var result = new List<ItemUnits>();
            if (string.IsNullOrEmpty(tableId) || !_dropTables.TryGetValue(tableId, out var table)) return result;
            for (int roll = 0; roll < Math.Max(1, (int)table.RollCount); roll++)
            {
                foreach (var entry in table.Entries ?? new List<DropTableEntryDto>())
                {
                    if (_rng.NextDouble() > entry.DropChance) continue;
                    int units = _rng.Next(Math.Max(1, entry.MinQuantity), Math.Max(entry.MinQuantity, entry.MaxQuantity) + 1);
                    var have = result.FirstOrDefault(x => x.Id == entry.ItemId);
                    if (have != null) have.Units += units;
                    else result.Add(new ItemUnits { Id = entry.ItemId, Units = units });
                }
            }
            return result;
        }

        private void DestroyPlayer(Session t)
        {
            t.Dead = true;
            t.Stats.CurrentStructure = 0;
            t.Stats.CurrentShield = 0;
            t.Velocity = default;
            var ship = t.Profile.ActiveShip;
            // The modules are lost with the ship and left in a loot box; the hull is rebuilt later.
            var lost = new List<ItemUnits>();
            foreach (var m in ShipVisualDNA.DecodeModules(ship?.Dna ?? ""))
            {
                var def = _data.ItemByName(m.PrefabName);
                if (def == null || string.Equals(m.PrefabName, ShipVisualDNA.DefaultHullModuleName, StringComparison.OrdinalIgnoreCase) || def.HasSubtype(ItemSubtype.Cockpit)) continue;
                var have = lost.FirstOrDefault(x => x.Id == def.Id);
                if (have != null) have.Units++;
                else lost.Add(new ItemUnits { Id = def.Id, Units = 1 });
            }
            if (lost.Count > 0) SpawnLootBox(LootBoxSpawnHelper.ComputeSpawnPosition(t.Position, LootBoxConstants.SpawnOffsetDistanceMeters, _rng), 0, lost);
            if (ship != null) ship.Dna = KeepHullOnly(ship.Dna);
            var station = _data.Station(t.Profile.LastStationId);
            Broadcast(Wire.Encode(NetMsgId.PlayerDestructionEvent, new PlayerDestructionEvent { PlayerId = t.PlayerId, StationName = station?.Name ?? string.Empty, ServiceProviderId = station?.Id ?? string.Empty }));
            BroadcastVisuals(t);
            Log.Info("Game", $"Player {t.PlayerId} ({t.Name}) destroyed");
        }

        private string KeepHullOnly(string dna)
        {
            var mods = ShipVisualDNA.DecodeModules(dna ?? "").Where(m => { var d = _data.ItemByName(m.PrefabName); return d != null && d.HasSubtype(ItemSubtype.Cockpit); }).ToList();
            return ShipVisualDNA.Encode(mods, ShipVisualDNA.GetShipName(dna ?? ""), ShipVisualDNA.GetShipScale(dna ?? ""));
        }

        private void HandleReconstruct(Session s, PlayerReconstructRequest r)
        {
            if (!s.Dead)
            {
                Log.Info("Game", $"Reconstruct from living player {s.PlayerId} ignored");
                return;
            }
            var station = _data.Station(s.Profile.LastStationId) ?? _data.Stations.FirstOrDefault();
            s.Dead = false;
            s.Position = station != null ? new Vec3f(station.Position[0], station.Position[1], station.Position[2] - station.Radius * 0.5f) : V(_data.SpawnPosition);
            s.Rotation = Q(_data.SpawnRotation);
            s.Velocity = default;
            s.Heat = 0;
            s.Stats.CurrentStructure = -1;
            RecomputeStats(s, restore: false);
            s.Stats.CurrentStructure = s.Stats.MaxStructure;
            s.Stats.CurrentShield = s.Stats.MaxShield;
            s.Energy = s.Stats.EnergyCapacity;
            Broadcast(Wire.Encode(NetMsgId.PlayerReconstructAck, new PlayerReconstructAck
            {
                PlayerId = s.PlayerId,
                RequestId = r.RequestId,
                SectorId = _data.SectorId,
                SpawnPosition = s.Position,
                SpawnRotation = s.Rotation,
                StationName = station?.Name ?? string.Empty,
                ServiceProviderId = station?.Id ?? string.Empty,
                StructureCurrent = s.Stats.CurrentStructure,
                StructureMax = s.Stats.MaxStructure,
                ShieldCurrent = s.Stats.CurrentShield,
                ShieldMax = s.Stats.MaxShield,
                EnergyCurrentMj = s.Energy,
                EnergyCapacityMj = s.Stats.EnergyCapacity,
            }));
            BroadcastVisuals(s);
            SendStats(s);
        }

        // ───────────────────────── mining ─────────────────────────

        private ShipActionResult Harvest(Session s, ShipActionRequest r)
        {
            var mod = InstalledModule(s, r.ModuleName);
            if (mod == null || mod.HarvestSpeed <= 0) return Result(s, r, ShipActionError.UnknownModule);
            long now = Wire.NowMs();
            // The client names an asteroid by its entity id (negative), the field by its asteroid id.
            if (!AsteroidEntityIds.TryParseEntityId(r.TargetEntityId, out int asteroidId)
                || !_asteroids.TryGetValue(asteroidId, out var a) || (a.ExpiresAtMs > 0 && now > a.ExpiresAtMs)) return Result(s, r, ShipActionError.NoTarget);
            if (a.RespawnAtMs > now)
            {
                var gone = Result(s, r, ShipActionError.TargetInvalid);
                gone.HarvestRespawnUtcMs = a.RespawnAtMs;
                return gone;
            }
            if (a.RespawnAtMs != 0) { a.RespawnAtMs = 0; a.Remaining = a.Capacity; }
            float range = mod.WeaponRange > 0 ? mod.WeaponRange : HarvestConstants.DefaultMiningRangeMeters;
            float reach = range + 30f * Math.Max(1f, a.Data.Scale);
            if (Dist(s.Position, a.Data.Position) > reach * RangeSlack) return Result(s, r, ShipActionError.OutOfRange);
            string key = s.PlayerId + "|harvest|" + r.ModuleName;
            if (_moduleCooldowns.TryGetValue(key, out long ready) && now < ready - 1000) return Result(s, r, ShipActionError.Cooldown);
            float energy = mod.EnergyConsumptionActive;
            if (s.Energy < energy) return Result(s, r, ShipActionError.InsufficientEnergy);

            var p = s.Profile;
            string cargo = p.ActiveShip?.CargoStorageId ?? p.DefaultStorageId;
            float volume = Math.Min(a.Remaining, HarvestConstants.ComputeCycleYieldM3(mod.HarvestSpeed) * Math.Max(1, r.ClusterCount));
            float per = Math.Max(0.001f, _data.VolumeOf(a.MaterialId));
            int units = (int)Math.Floor(volume / per + 0.0001f);
            int room = (int)Math.Floor((p.Storages[cargo].Capacity - UsedVolume(p, cargo)) / per + 0.0001f);
            if (room <= 0) return Result(s, r, ShipActionError.CargoFull);
            units = Math.Max(1, Math.Min(units, room));
            AddItem(p, cargo, a.MaterialId, units);
            a.Remaining -= units * per;
            var res = Result(s, r, ShipActionError.None);
            if (a.Remaining <= 0.0001f)
            {
                a.Remaining = 0;
                if (a.ExpiresAtMs > 0) DespawnAsteroid(a.Data.Id);
                else a.RespawnAtMs = now + (long)(_data.AsteroidRespawnSeconds * 1000);
                res.TargetDestroyed = true;
                res.HarvestRespawnUtcMs = a.RespawnAtMs;
            }
            res.DamageDealt = units * per;
            res.TargetStructureCurrent = a.Remaining;
            res.TargetStructureMax = a.Capacity;
            res.TargetDisplayName = _data.Item(a.MaterialId)?.Name ?? string.Empty;
            _moduleCooldowns[key] = now + (long)(HarvestConstants.TransferCycleSeconds * 1000);
            s.Energy -= energy;
            res.EnergyCurrentMj = s.Energy;
            SendInventory(s);
            return res;
        }

        private ShipActionResult SpawnTutorialAsteroid(Session s, ShipActionRequest r)
        {
            const int id = 501;
            var fwd = new Vec3f(r.AimForwardX, r.AimForwardY, r.AimForwardZ);
            float len = (float)Math.Sqrt(fwd.X * fwd.X + fwd.Y * fwd.Y + fwd.Z * fwd.Z);
            if (len < 0.001f) fwd = Rotate(s.Rotation, new Vec3f(0, 0, 1)); else fwd = new Vec3f(fwd.X / len, fwd.Y / len, fwd.Z / len);
            // Ahead, past the starter miner's 100 m reach: the tutorial's approach step flies the ship
            // in, and the tutorial stops it 100 m out, where the miner reaches the rock.
            const float ahead = 150f;
            var pos = new Vec3f(r.AimOriginX + fwd.X * ahead, r.AimOriginY + fwd.Y * ahead, r.AimOriginZ + fwd.Z * ahead);
            long expires = Wire.NowMs() + (long)(HarvestConstants.TutorialAsteroidLifetimeSeconds * 1000);
            var data = new AsteroidData { Id = id, Position = pos, Rotation = new Quatf(0, 0, 0, 1), Scale = 1f, TypeId = 0 };
            float cap = HarvestConstants.TutorialAsteroidStoneCapacity * _data.VolumeOf(HarvestConstants.TutorialAsteroidMaterialDefinitionId);
            _asteroids[id] = new AsteroidState { Data = data, Remaining = cap, Capacity = cap, ExpiresAtMs = expires, MaterialId = HarvestConstants.TutorialAsteroidMaterialDefinitionId };
            var res = Result(s, r, ShipActionError.None);
            res.TutorialAsteroidSpawn = data;
            res.TutorialAsteroidExpiresUtcMs = expires;
            return res;
        }

        // ───────────────────────── rockets ─────────────────────────

        private void SendMagazines(Session s)
        {
            var p = s.Profile;
            // Every launcher on the ship has a magazine, keyed by its name and DNA index.
            var mods = ShipVisualDNA.DecodeModules(p.ActiveShip?.Dna ?? "");
            for (int i = 0; i < mods.Count; i++)
            {
                var ms = _data.ItemByName(mods[i].PrefabName)?.ModuleStats;
                if (ms == null || !ms.HasMagazine()) continue;
                string key = mods[i].PrefabName + "|" + i;
                if (!p.Magazines.ContainsKey(key)) p.Magazines[key] = new Magazine { ModuleKey = key };
            }
            s.Peer.Send(Wire.Encode(NetMsgId.RocketMagazinesState, new RocketMagazinesState
            {
                Magazines = p.Magazines.Values.Select(m => new RocketMagazineEntry { ModuleKey = m.ModuleKey, RoundsLoaded = m.Rounds, AmmoDefinitionId = m.AmmoDefinitionId, ReloadEndsUtcMs = m.ReloadEndsMs }).ToList()
            }));
        }

        private void HandleLoadAmmo(Session s, LoadModuleAmmoRequest r)
        {
            var p = s.Profile;
            string key = r.ModuleKey ?? string.Empty;
            string name = key.Split('|')[0];
            var mod = InstalledModule(s, name);
            var ammo = _data.Item(r.AmmoDefinitionId);
            if (mod != null && mod.HasMagazine() && ammo != null && mod.AcceptsAmmunitionName(ammo.Name))
            {
                if (!p.Magazines.TryGetValue(key, out var mag)) p.Magazines[key] = mag = new Magazine { ModuleKey = key };
                // Rounds of another ammunition go back to storage before the new ones load.
                if (mag.AmmoDefinitionId != 0 && mag.AmmoDefinitionId != ammo.Id && mag.Rounds > 0)
                {
                    AddItem(p, p.DefaultStorageId, mag.AmmoDefinitionId, mag.Rounds);
                    mag.Rounds = 0;
                }
                int want = mod.MagazineRounds() - (mag.AmmoDefinitionId == ammo.Id ? mag.Rounds : 0);
                int take = Math.Min(want, CountItem(p, ammo.Id));
                if (take > 0 && TakeItem(p, ammo.Id, take))
                {
                    mag.AmmoDefinitionId = ammo.Id;
                    mag.Rounds = (byte)Math.Min(255, (mag.AmmoDefinitionId == ammo.Id ? mag.Rounds : 0) + take);
                    mag.ReloadEndsMs = Wire.NowMs() + 2000;
                }
                SendInventory(s);
            }
            else if (mod != null && mod.IsWeapon() && ammo != null && mod.AcceptsAmmunitionName(ammo.Name))
            {
                // A weapon without a magazine feeds from the cargo: loading only chooses its ammunition.
                if (!p.Magazines.TryGetValue(key, out var chosen)) p.Magazines[key] = chosen = new Magazine { ModuleKey = key };
                chosen.AmmoDefinitionId = ammo.Id;
                chosen.Rounds = 0;
            }
            SendMagazines(s);
        }

        private void UpdateRockets(long now)
        {
            foreach (var rk in _rockets.Where(x => now >= x.DetonateAtMs).ToList())
            {
                _rockets.Remove(rk);
                Vec3f at = TryTarget(rk.TargetId, out var pos, out _) ? pos : rk.Shooter.Position;
                Broadcast(Wire.Encode(NetMsgId.RocketDetonate, new RocketDetonate { RocketId = rk.Id, Position = at, BlastRadius = rk.Radius, Reason = 0 }));
                if (_sessions.ContainsKey(rk.Shooter.PlayerId) || _entities.ContainsKey(rk.TargetId))
                    Damage(rk.Shooter, rk.TargetId, rk.Damage, out _);
            }
        }

        // ───────────────────────── loot boxes ─────────────────────────

        private LootItemStack[] Stacks(WorldEntity e) => e.Loot.Select(x => new LootItemStack { DefinitionId = x.Id, Units = x.Units }).ToArray();

        private string LootAccess(Session s, int id, out WorldEntity box)
        {
            box = null;
            if (!_entities.TryGetValue(id, out var e) || !e.IsLootBox) return "That loot box is gone.";
            box = e;
            if (e.LootOwnerPlayerId != 0 && e.LootOwnerPlayerId != s.PlayerId) return "This loot belongs to another pilot.";
            if (Dist(e.Position, s.Position) > LootBoxConstants.MaxInteractionDistance * 2f) return "Move closer to the loot box.";
            return null;
        }

        private void HandleLootContents(Session s, LootBoxContentsGetRequest r)
        {
            string error = LootAccess(s, r.LootBoxEntityId, out var box);
            s.Peer.Send(Wire.Encode(NetMsgId.LootBoxContentsGetResponse, new LootBoxContentsGetResponse { RequestId = r.RequestId, Success = error == null, Error = error, LootBoxEntityId = r.LootBoxEntityId, Contents = box != null && error == null ? Stacks(box) : Array.Empty<LootItemStack>() }));
        }

        private void HandleLootInteract(Session s, LootBoxInteractRequest r)
        {
            string error = LootAccess(s, r.LootBoxEntityId, out var box);
            var looted = new List<LootItemStack>();
            if (error == null)
            {
                var p = s.Profile;
                string cargo = p.ActiveShip?.CargoStorageId ?? p.DefaultStorageId;
                var picks = r.LootAll ? box.Loot.ToList() : box.Loot.Where((x, i) => i == r.StackIndex && (r.DefinitionId == 0 || x.Id == r.DefinitionId)).ToList();
                if (picks.Count == 0) error = "Nothing to take.";
                foreach (var pick in picks)
                {
                    float per = _data.VolumeOf(pick.Id);
                    int room = per <= 0 ? pick.Units : (int)Math.Floor((p.Storages[cargo].Capacity - UsedVolume(p, cargo)) / per + 0.0001f);
                    string target = cargo;
                    if (room <= 0) { target = p.DefaultStorageId; room = per <= 0 ? pick.Units : (int)Math.Floor((p.Storages[target].Capacity - UsedVolume(p, target)) / per + 0.0001f); }
                    int take = Math.Min(pick.Units, Math.Max(0, room));
                    if (take <= 0) continue;
                    AddItem(p, target, pick.Id, take);
                    pick.Units -= take;
                    looted.Add(new LootItemStack { DefinitionId = pick.Id, Units = take });
                }
                box.Loot.RemoveAll(x => x.Units <= 0);
                if (looted.Count == 0 && error == null) error = "No room for the loot.";
                if (box.Loot.Count == 0) { _entities.Remove(box.Id); RestockSeededLootBox(box.Id); }
                SendInventory(s);
            }
            s.Peer.Send(Wire.Encode(NetMsgId.LootBoxInteractResponse, new LootBoxInteractResponse { RequestId = r.RequestId, Success = error == null, Error = error, LootBoxEntityId = r.LootBoxEntityId, LootedStacks = looted.ToArray(), RemainingStacks = box != null ? Stacks(box) : Array.Empty<LootItemStack>() }));
        }
    }
}
