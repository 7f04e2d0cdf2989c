// Stand-in for the game's servers: hangar (account ships, module edits, blueprints, ship
// manufacture) and the city builder.
using System;
using System.Collections.Generic;
using System.Linq;
using VelteDor.Shared.Crafting;
using VelteDor.Shared.Gameplay;
using VelteDor.Shared.Items;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Stubs.GameServer
{
    public sealed partial class GameWorld
    {
        private const int EmptyBlueprintId = 467;
        private const int AnchorItemId = 267;
        private readonly Dictionary<int, string> _blueprintDna = new Dictionary<int, string>();
        private readonly Dictionary<string, Manufacture> _manufactures = new Dictionary<string, Manufacture>();
        private int _nextBlueprint = 1;
        private int _nextCity = 1;

        private sealed class Manufacture
        {
            public string ShipName;
            public string Dna;
            public long ReadyAtMs;
            /// <summary>Set when the finished ship could not be added; reported once, then dropped.</summary>
            public string Failure;
        }

        private bool DispatchHangar(Session s, object msg)
        {
            switch (msg)
            {
                case AccountShipListRequestPacket r: SendShipList(s, r.RequestId); return true;
                case CreateAccountShipRequestPacket r: HandleCreateShip(s, r); return true;
                case SwitchActiveShipRequestPacket r: HandleSwitchShip(s, r); return true;
                case RecycleAccountShipRequestPacket r: HandleRecycleShip(s, r); return true;
                case ApplyShipModuleEditRequestPacket r: HandleModuleEdit(s, r); return true;
                case SaveBlueprintRequestPacket r: HandleSaveBlueprint(s, r); return true;
                case BlueprintDnaRequestPacket r: HandleBlueprintDna(s, r); return true;
                case BuildShipFromBlueprintRequestPacket r: HandleBuildShip(s, r); return true;
                case GetManufactureSessionRequestPacket r: HandleManufactureSession(s, r); return true;
                case GetCityStateRequest _: s.Peer.Send(Wire.Encode(NetMsgId.CityStateResponse, CityState(s.Profile, null))); return true;
                case DeployCityAnchorRequest r: HandleDeployCity(s, r); return true;
                case RenameCityRequest r: HandleRenameCity(s, r); return true;
                case SaveCityDnaRequest r: HandleSaveCityDna(s, r); return true;
            }
            return false;
        }

        // ───────────────────────── account ships ─────────────────────────

        private AccountShipSummary Summary(Profile p, ShipRecord ship) => new AccountShipSummary { ShipSlotId = ship.SlotId, DisplayName = ship.Name, IsActive = ship.SlotId == p.ActiveShipSlot, ModuleEditReadyAtUtcTicks = ship.EditReadyAtMs > Wire.NowMs() ? ToTicks(ship.EditReadyAtMs) : 0 };

        private void SendShipList(Session s, string requestId)
        {
            var p = s.Profile;
            s.Peer.Send(Wire.Encode(NetMsgId.AccountShipListResponse, new AccountShipListResponsePacket { RequestId = requestId ?? string.Empty, Success = true, Ships = p.Ships.Select(x => Summary(p, x)).ToList(), ActiveShipSlotId = p.ActiveShipSlot }));
        }

        private void HandleCreateShip(Session s, CreateAccountShipRequestPacket r)
        {
            var p = s.Profile;
            string name = (r.ShipName ?? "").Trim();
            string error = null;
            if (name.Length == 0) error = "Give the ship a name.";
            else if (name.Length > 32) error = "Ship names are at most 32 characters.";
            else if (p.Ships.Any(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase))) error = "You already have a ship with that name.";
            else if (p.Ships.Count >= 10) error = "You have no free hangar slot.";
            ShipRecord ship = null;
            if (error == null)
            {
                var hull = ShipVisualDNA.DecodeModules(ShipVisualDNA.ResolveStartingDna(_data.StarterDna)).Where(m => _data.ItemByName(m.PrefabName)?.HasSubtype(ItemSubtype.Cockpit) == true).ToList();
                ship = AddShip(p, name, ShipVisualDNA.Encode(hull, name));
            }
            s.Peer.Send(Wire.Encode(NetMsgId.CreateAccountShipResponse, new CreateAccountShipResponsePacket { RequestId = r.RequestId ?? string.Empty, Success = error == null, ErrorMessage = error ?? string.Empty, CreatedShip = ship == null ? new AccountShipSummary() : Summary(p, ship) }));
            if (error == null) SendInventory(s);
        }

        private void HandleSwitchShip(Session s, SwitchActiveShipRequestPacket r)
        {
            var p = s.Profile;
            var ship = p.Ships.FirstOrDefault(x => x.SlotId == r.ShipSlotId);
            string error = ship == null ? "No such ship." : s.Dead ? "Reconstruct your ship first." : null;
            if (error == null && ship.SlotId != p.ActiveShipSlot)
            {
                p.ActiveShipSlot = ship.SlotId;
                p.Magazines.Clear();
                RecomputeStats(s, restore: false);
                s.Stats.CurrentStructure = s.Stats.MaxStructure;
                s.Stats.CurrentShield = s.Stats.MaxShield;
                BroadcastVisuals(s);
            }
            s.Peer.Send(Wire.Encode(NetMsgId.SwitchActiveShipResponse, new SwitchActiveShipResponsePacket { RequestId = r.RequestId ?? string.Empty, Success = error == null, ErrorMessage = error ?? string.Empty, ActiveShipSlotId = p.ActiveShipSlot, ShipVisualDna = p.ActiveShip?.Dna ?? string.Empty }));
            if (error == null)
            {
                SendStats(s);
                SendInventory(s);
                SendMagazines(s);
            }
        }

        private void HandleRecycleShip(Session s, RecycleAccountShipRequestPacket r)
        {
            var p = s.Profile;
            var ship = p.Ships.FirstOrDefault(x => x.SlotId == r.ShipSlotId);
            string error = ship == null ? "No such ship." : ship.SlotId == p.ActiveShipSlot ? "You cannot recycle the ship you are flying." : null;
            if (error == null)
            {
                // Its modules and its cargo go to the station storage.
                foreach (var m in ShipVisualDNA.DecodeModules(ship.Dna))
                {
                    var def = _data.ItemByName(m.PrefabName);
                    if (def != null) AddItem(p, p.DefaultStorageId, def.Id, 1);
                }
                foreach (var it in p.Items.Where(i => i.StorageId == ship.CargoStorageId).ToList())
                {
                    p.Items.Remove(it);
                    AddItem(p, p.DefaultStorageId, it.DefinitionId, it.Quantity, it.MetaTag);
                }
                p.Storages.Remove(ship.CargoStorageId);
                p.Ships.Remove(ship);
            }
            s.Peer.Send(Wire.Encode(NetMsgId.RecycleAccountShipResponse, new RecycleAccountShipResponsePacket { RequestId = r.RequestId ?? string.Empty, Success = error == null, ErrorMessage = error ?? string.Empty, ActiveShipSlotId = p.ActiveShipSlot }));
            if (error == null) SendInventory(s);
        }

        private static Dictionary<string, int> CountModules(string dna)
        {
            var d = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var m in ShipVisualDNA.DecodeModules(dna ?? ""))
                d[m.PrefabName] = d.TryGetValue(m.PrefabName, out int n) ? n + 1 : 1;
            return d;
        }

        private void HandleModuleEdit(Session s, ApplyShipModuleEditRequestPacket r)
        {
            var p = s.Profile;
            var ship = p.Ships.FirstOrDefault(x => x.SlotId == r.ShipSlotId) ?? (r.ShipSlotId == 0 ? p.ActiveShip : null);
            string error = null;
            int creditCost = 0;
            if (ship == null) error = "No such ship.";
            else if (string.IsNullOrEmpty(r.FinalShipDna) || ShipVisualDNA.DecodeModules(r.FinalShipDna).Count == 0) error = "The new design has no modules.";
            else if (s.Dead) error = "Reconstruct your ship first.";
            else if (!HasService(r.ServiceProviderId, "Hangar")) error = "This station has no hangar.";
            else if (ship.EditReadyAtMs > Wire.NowMs()) error = $"Module edits unlock in {TimeSpan.FromMilliseconds(ship.EditReadyAtMs - Wire.NowMs()):m\\:ss}.";

            var before = ship == null ? null : CountModules(ship.Dna);
            var after = CountModules(r.FinalShipDna);
            var added = new Dictionary<int, int>();
            var removed = new Dictionary<int, int>();
            if (error == null)
            {
                foreach (var kv in after)
                {
                    var def = _data.ItemByName(kv.Key);
                    if (def == null) { error = "Unknown module " + kv.Key + "."; break; }
                    int extra = kv.Value - (before.TryGetValue(kv.Key, out int had) ? had : 0);
                    if (extra > 0) added[def.Id] = extra;
                }
                foreach (var kv in before)
                {
                    var def = _data.ItemByName(kv.Key);
                    int gone = kv.Value - (after.TryGetValue(kv.Key, out int has) ? has : 0);
                    if (def != null && gone > 0) removed[def.Id] = gone;
                }
            }

            // Every added module comes from storage, the store or crafting, as the request lists them.
            var fromStock = new List<(int id, int qty, string storage)>();
            var fromStore = new Dictionary<int, int>();
            var fromCraft = new List<int>();
            if (error == null)
            {
                for (int i = 0; i < (r.StockDefinitionIds?.Count ?? 0); i++)
                    fromStock.Add((r.StockDefinitionIds[i], i < (r.StockQuantities?.Count ?? 0) ? r.StockQuantities[i] : 1, i < (r.StockStorageIds?.Count ?? 0) ? r.StockStorageIds[i] : null));
                for (int i = 0; i < (r.StoreDefinitionIds?.Count ?? 0); i++)
                    fromStore[r.StoreDefinitionIds[i]] = (fromStore.TryGetValue(r.StoreDefinitionIds[i], out int q) ? q : 0) + (i < (r.StoreQuantities?.Count ?? 0) ? r.StoreQuantities[i] : 1);
                fromCraft.AddRange(r.CraftDefinitionIds ?? new List<int>());

                foreach (var kv in added)
                {
                    int covered = fromStock.Where(x => x.id == kv.Key).Sum(x => x.qty) + (fromStore.TryGetValue(kv.Key, out int q) ? q : 0) + fromCraft.Count(x => x == kv.Key);
                    if (covered < kv.Value) { error = $"Where should {kv.Value - covered} {_data.Item(kv.Key)?.Name} come from?"; break; }
                }
                foreach (var st in fromStock)
                    if (CountItem(p, st.id, string.IsNullOrEmpty(st.storage) ? null : st.storage) < st.qty) { error = $"Not enough {_data.Item(st.id)?.Name} in storage."; break; }
                if (error == null)
                {
                    var listings = Listings(r.ServiceProviderId) ?? new List<StoreData>();
                    foreach (var kv in fromStore)
                    {
                        var l = listings.FirstOrDefault(x => x.Id == kv.Key);
                        if (l == null) { error = $"{_data.Item(kv.Key)?.Name} is not sold here."; break; }
                        creditCost += StoreCost(l, kv.Value);
                    }
                    // Beta rules: every crafted unit also costs one credit.
                    if (CraftingConstants.BetaCraftMode) creditCost += fromCraft.Count;
                    if (error == null && PaysCredits(s) && Credits(p) < creditCost) error = $"This edit costs {creditCost} credits.";
                }
                if (error == null)
                {
                    foreach (int id in fromCraft.Distinct())
                    {
                        var recipe = _data.Recipes.FirstOrDefault(x => x.Id == id);
                        int n = fromCraft.Count(x => x == id);
                        if (recipe == null || !p.Unlocked.Contains(id)) { error = $"You cannot craft {_data.Item(id)?.Name}."; break; }
                        if (recipe.Ingredients.Any(g => CountItem(p, g.Id) < g.Units * n)) { error = $"Missing materials to craft {_data.Item(id)?.Name}."; break; }
                    }
                }
            }

            if (error == null)
            {
                foreach (var st in fromStock) TakeItem(p, st.id, st.qty, string.IsNullOrEmpty(st.storage) ? null : st.storage);
                if (PaysCredits(s)) TakeItem(p, 1, creditCost, p.DefaultStorageId);
                foreach (int id in fromCraft)
                    foreach (var g in _data.Recipes.First(x => x.Id == id).Ingredients) TakeItem(p, g.Id, g.Units);
                foreach (var kv in removed) AddItem(p, p.DefaultStorageId, kv.Key, kv.Value);
                // Listed modules beyond what the design added stay with the player.
                foreach (var st in fromStock.GroupBy(x => x.id))
                {
                    int spare = st.Sum(x => x.qty) - (added.TryGetValue(st.Key, out int need) ? need : 0);
                    if (spare > 0) AddItem(p, p.DefaultStorageId, st.Key, spare);
                    if (added.ContainsKey(st.Key)) added[st.Key] = Math.Max(0, need - st.Sum(x => x.qty));
                }
                // Crafted modules take their crafting time, during which the ship stays locked.
                long craftMs = fromCraft.Sum(id => CraftingConstants.GetCraftDurationMs(_data.Item(id)));
                ship.EditReadyAtMs = craftMs > 0 ? Wire.NowMs() + craftMs : 0;
                if (ship == p.ActiveShip) SetShipDna(s, r.FinalShipDna);
                else
                {
                    ship.Dna = r.FinalShipDna;
                    if (p.Storages.TryGetValue(ship.CargoStorageId ?? "", out var cargo)) cargo.Capacity = CargoCapacityOf(ship.Dna);
                }
            }
            s.Peer.Send(Wire.Encode(NetMsgId.ApplyShipModuleEditResponse, new ApplyShipModuleEditResponsePacket { RequestId = r.RequestId ?? string.Empty, Success = error == null, ErrorMessage = error ?? string.Empty, ReadyAtUtcTicks = error == null && ship.EditReadyAtMs > 0 ? ToTicks(ship.EditReadyAtMs) : 0, TotalCreditCost = error == null ? creditCost : 0 }));
            // A refused edit sends no visuals: the client keeps its edit session for a retry.
            SendInventory(s);
        }

        // ───────────────────────── blueprints and manufacture ─────────────────────────

        private void HandleSaveBlueprint(Session s, SaveBlueprintRequestPacket r)
        {
            var p = s.Profile;
            string error = null;
            // The client names no stack: the design goes onto the first empty blueprint the player holds.
            var stack = string.IsNullOrEmpty(r.StackInstanceId)
                ? p.Items.FirstOrDefault(i => _data.Item(i.DefinitionId)?.Type == ItemType.Blueprint && !BlueprintRegistryKeys.TryGetBlueprintId(i.CustomData, out _))
                : p.Items.FirstOrDefault(i => i.InstanceId == r.StackInstanceId);
            var def = stack == null ? null : _data.Item(stack.DefinitionId);
            if (def == null || def.Type != ItemType.Blueprint) error = "Choose an empty blueprint.";
            else if (VelteDor.Shared.Items.BlueprintRegistryKeys.TryGetBlueprintId(stack.CustomData, out _)) error = "That blueprint already holds a design.";
            else if (string.IsNullOrEmpty(r.DnaString) || ShipVisualDNA.DecodeModules(r.DnaString).Count == 0) error = "There is no design to record.";
            int id = 0;
            string newStack = string.Empty;
            if (error == null)
            {
                id = _nextBlueprint++;
                _blueprintDna[id] = r.DnaString;
                stack.Quantity -= 1;
                if (stack.Quantity == 0) p.Items.Remove(stack);
                var bp = new ItemInstance { InstanceId = NewInstanceId(), DefinitionId = def.Id, Quantity = 1, StorageId = stack.StorageId, SlotIndex = stack.SlotIndex, MetaTag = "bp:" + id };
                bp.CustomData[BlueprintRegistryKeys.BlueprintId] = id.ToString();
                bp.CustomData[BlueprintRegistryKeys.BlueprintDna] = r.DnaString;
                p.Items.Add(bp);
                newStack = bp.InstanceId;
            }
            s.Peer.Send(Wire.Encode(NetMsgId.SaveBlueprintResponse, new SaveBlueprintResponsePacket { Success = error == null, Error = error ?? string.Empty, BlueprintRegistryId = id, RequestId = r.RequestId ?? string.Empty, NewStackInstanceId = newStack }));
            SendInventory(s);
        }

        private void HandleBlueprintDna(Session s, BlueprintDnaRequestPacket r)
        {
            bool ok = _blueprintDna.TryGetValue(r.BlueprintRegistryId, out var dna);
            s.Peer.Send(Wire.Encode(NetMsgId.BlueprintDnaResponse, new BlueprintDnaResponsePacket { Success = ok, Error = ok ? string.Empty : "Unknown blueprint.", BlueprintRegistryId = r.BlueprintRegistryId, DnaString = dna ?? string.Empty }));
        }

        private void HandleBuildShip(Session s, BuildShipFromBlueprintRequestPacket r)
        {
            var p = s.Profile;
            string error = null;
            var stack = p.Items.FirstOrDefault(i => i.InstanceId == r.StackInstanceId);
            string dna = null;
            string name = string.IsNullOrWhiteSpace(r.ShipName) ? "New Ship" : r.ShipName.Trim();
            if (stack == null || !BlueprintRegistryKeys.TryGetBlueprintId(stack.CustomData, out int bpId) || !_blueprintDna.TryGetValue(bpId, out dna)) error = "Choose a recorded blueprint.";
            else if (!HasService(r.ServiceProviderId, "Hangar")) error = "This station has no hangar.";
            else if (_manufactures.ContainsKey(p.Key)) error = "A ship is already being built.";
            else if (p.Ships.Any(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase))) error = "You already have a ship with that name.";
            // Each module comes from stock first, then crafting (when researched and it has a
            // recipe), then the store; the build takes the crafting time of every module.
            var fromStock = new Dictionary<int, int>();
            var toCraft = new Dictionary<int, int>();
            long craftMs = 0;
            int credits = 0;
            if (error == null)
            {
                var listings = Listings(r.ServiceProviderId) ?? new List<StoreData>();
                foreach (var kv in CountModules(dna))
                {
                    var def = _data.ItemByName(kv.Key);
                    if (def == null) { error = "Unknown module " + kv.Key + "."; break; }
                    craftMs += CraftingConstants.GetCraftDurationMs(def) * kv.Value;
                    int own = Math.Min(kv.Value, CountItem(p, def.Id));
                    if (own > 0) fromStock[def.Id] = own;
                    int rest = kv.Value - own;
                    if (rest <= 0) continue;
                    var listing = listings.FirstOrDefault(x => x.Id == def.Id);
                    if (p.Unlocked.Contains(def.Id) && _data.Recipes.Any(x => x.Id == def.Id))
                    {
                        toCraft[def.Id] = rest;
                        if (CraftingConstants.BetaCraftMode) credits += rest;
                    }
                    else if (listing != null) credits += StoreCost(listing, rest);
                    else { error = $"{def.Name} cannot be had here."; break; }
                }
                if (error == null)
                {
                    var materials = new Dictionary<int, int>();
                    foreach (var kv in toCraft)
                        foreach (var g in _data.Recipes.First(x => x.Id == kv.Key).Ingredients)
                            materials[g.Id] = (materials.TryGetValue(g.Id, out int m) ? m : 0) + g.Units * kv.Value;
                    var missing = materials.Where(kv => CountItem(p, kv.Key) < kv.Value).Select(kv => $"{kv.Value - CountItem(p, kv.Key)} {_data.Item(kv.Key)?.Name}").ToList();
                    if (missing.Count > 0) error = "Missing " + string.Join(", ", missing) + ".";
                    else if (PaysCredits(s) && Credits(p) < credits) error = $"The build costs {credits} credits.";
                    if (error == null)
                    {
                        foreach (var kv in fromStock) TakeItem(p, kv.Key, kv.Value);
                        foreach (var kv in materials) TakeItem(p, kv.Key, kv.Value);
                        if (PaysCredits(s)) TakeItem(p, 1, credits, p.DefaultStorageId);
                    }
                }
            }
            long ready = 0;
            if (error == null)
            {
                var m = new Manufacture { ShipName = name, Dna = ShipVisualDNA.Encode(ShipVisualDNA.DecodeModules(dna), name, ShipVisualDNA.GetShipScale(dna)), ReadyAtMs = Wire.NowMs() + Math.Max(1000, craftMs) };
                _manufactures[p.Key] = m;
                ready = ToTicks(m.ReadyAtMs);
            }
            s.Peer.Send(Wire.Encode(NetMsgId.BuildShipFromBlueprintResponse, new BuildShipFromBlueprintResponsePacket { Success = error == null, Error = error ?? string.Empty, RequestId = r.RequestId ?? string.Empty, ReadyAtUtcTicks = ready, ShipName = error == null ? name : string.Empty }));
            SendInventory(s);
        }

        private static long ToTicks(long unixMs) => DateTimeOffset.FromUnixTimeMilliseconds(unixMs).UtcDateTime.Ticks;

        /// <summary>Finished builds become ships in the hangar.</summary>
        private void CompleteManufactures(long now)
        {
            foreach (var kv in _manufactures.Where(x => now >= x.Value.ReadyAtMs && x.Value.Failure == null).ToList())
            {
                if (!_profiles.TryGetValue(kv.Key, out var p)) { _manufactures.Remove(kv.Key); continue; }
                // A ship named alike since the build started, or a full hangar, fails the build.
                if (p.Ships.Any(x => string.Equals(x.Name, kv.Value.ShipName, StringComparison.OrdinalIgnoreCase))) { kv.Value.Failure = "You already have a ship with that name."; continue; }
                if (p.Ships.Count >= 10) { kv.Value.Failure = "You have no free hangar slot."; continue; }
                _manufactures.Remove(kv.Key);
                AddShip(p, kv.Value.ShipName, kv.Value.Dna);
                foreach (var s in _sessions.Values.Where(x => x.Profile == p))
                {
                    SendShipList(s, string.Empty);
                    SendInventory(s);
                }
            }
        }

        private void HandleManufactureSession(Session s, GetManufactureSessionRequestPacket r)
        {
            var resp = new GetManufactureSessionResponsePacket { Success = true, RequestId = r.RequestId ?? string.Empty, Phase = "None" };
            if (_manufactures.TryGetValue(s.Profile.Key, out var m))
            {
                resp.ShipName = m.ShipName;
                resp.ReadyAtUtcTicks = ToTicks(m.ReadyAtMs);
                // Past its ready time the ship is being assembled until the next world tick lists it.
                resp.Phase = m.Failure != null ? "Failed" : Wire.NowMs() >= m.ReadyAtMs ? "Building" : "Countdown";
                resp.FailureMessage = m.Failure ?? string.Empty;
                if (m.Failure != null) _manufactures.Remove(s.Profile.Key);
            }
            s.Peer.Send(Wire.Encode(NetMsgId.GetManufactureSessionResponse, resp));
        }

        // ───────────────────────── city builder ─────────────────────────

        private CityStateResponse CityState(Profile p, string error)
        {
            var c = p.City;
            return new CityStateResponse { Success = error == null, Error = error ?? string.Empty, HasCity = c != null, CityId = c?.AsteroidId ?? 0, OriginX = c?.Position.X ?? 0, OriginY = c?.Position.Y ?? 0, OriginZ = c?.Position.Z ?? 0, CityDna = c?.Dna ?? string.Empty, OwnerName = p.Name, CityName = c?.Name ?? string.Empty };
        }

        // The other pilots in range hear of the change from SendNearbyCities.
        private void SendCity(Session owner, string error)
        {
            owner.Peer.Send(Wire.Encode(NetMsgId.CityStateResponse, CityState(owner.Profile, error)));
        }

        private void HandleDeployCity(Session s, DeployCityAnchorRequest r)
        {
            var p = s.Profile;
            string error = null;
            if (p.City != null) error = "You already have a city.";
            else if (s.Dead) error = "Reconstruct your ship first.";
            else if (!TakeItem(p, AnchorItemId, 1)) error = "You need a Gravitational Anchor.";
            if (error == null)
            {
                p.City = new CityRecord { AsteroidId = _nextCity++, Name = p.Name + "'s City", Dna = string.Empty, Position = s.Position, UpdatedMs = Wire.NowMs() };
                SendInventory(s);
            }
            SendCity(s, error);
        }

        private void HandleRenameCity(Session s, RenameCityRequest r)
        {
            string name = (r.NewName ?? "").Trim();
            string error = s.Profile.City == null ? "You have no city." : name.Length == 0 || name.Length > 40 ? "City names are 1 to 40 characters." : null;
            if (error == null) s.Profile.City.Name = name;
            SendCity(s, error);
        }

        private void HandleSaveCityDna(Session s, SaveCityDnaRequest r)
        {
            string error = s.Profile.City == null ? "You have no city." : (r.CityDna ?? "").Length > 64 * 1024 ? "The city design is too large." : null;
            if (error == null)
            {
                s.Profile.City.Dna = r.CityDna ?? string.Empty;
                s.Profile.City.UpdatedMs = Wire.NowMs();
            }
            SendCity(s, error);
        }
    }
}
