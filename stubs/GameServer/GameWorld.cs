// Stand-in for the game's servers: the game server's sessions, sector simulation and snapshots.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using VelteDor.Shared.Gameplay;
using VelteDor.Shared.Items;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;
using VelteDor.Shared.Protocol.Serialization;

namespace VelteDor.Stubs.GameServer
{
    /// <summary>
    /// The game server: one sector, its players and objects. Every packet is handled under one lock,
    /// so the state is never seen half-changed; replies are queued on the peer and leave in order.
    /// </summary>
    public sealed partial class GameWorld
    {
        public const int TickRateHz = 30;
        private const int ItemBatchSize = 40;

        private readonly object _gate = new object();
        private readonly GameData _data;
        private readonly Accounts _accounts;
        private readonly int _snapshotRateHz;
        private readonly string _gameUrl;
        private readonly int _webPort;
        private readonly Dictionary<Peer, Session> _byPeer = new Dictionary<Peer, Session>();
        private readonly Dictionary<int, Session> _sessions = new Dictionary<int, Session>();
        private readonly Dictionary<string, Profile> _profiles = new Dictionary<string, Profile>();
        private readonly Dictionary<int, WorldEntity> _entities = new Dictionary<int, WorldEntity>();
        /// <summary>The loot boxes placed from the data file, by entity id.</summary>
        private readonly Dictionary<int, LootBoxData> _seededLootBoxes = new Dictionary<int, LootBoxData>();
        private readonly Random _rng = new Random(12345);
        private Timer _timer;
        private int _tick;
        private int _nextPlayerId = 1;
        private int _nextEntityId = 100000;
        private int _nextStorage = 1;
        private long _lastTickMs;

        public GameWorld(GameData data, Accounts accounts, int snapshotRateHz, string gameUrl, int webPort)
        {
            _data = data;
            _accounts = accounts;
            _snapshotRateHz = Math.Clamp(snapshotRateHz, 1, TickRateHz);
            _gameUrl = gameUrl;
            _webPort = webPort;
            SeedSector();
            SeedAsteroids();
            SeedGmData();
        }

        public int SessionCount { get { lock (_gate) return _sessions.Count; } }

        public void Start()
        {
            _lastTickMs = Wire.NowMs();
            _timer = new Timer(_ => Tick(), null, 0, 1000 / TickRateHz);
        }

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
            lock (_gate)
            {
                foreach (var s in _sessions.Values.ToList())
                    s.Peer.Close();
            }
        }

        // ───────────────────────── connections ─────────────────────────

        public void OnOpen(Peer peer)
        {
            Log.Info("Game", $"Socket #{peer.Id} opened from {peer.Remote}");
        }

        public void OnClose(Peer peer)
        {
            lock (_gate)
            {
                if (_byPeer.TryGetValue(peer, out var s))
                    RemoveSession(s, "socket closed");
            }
        }

        private void RemoveSession(Session s, string why)
        {
            _byPeer.Remove(s.Peer);
            if (!_sessions.Remove(s.PlayerId)) return;
            if (s.Trade != null) EndTrade(s.Trade, s, "The other player left.");
            SaveVitals(s);
            Log.Info("Game", $"Player {s.PlayerId} ({s.Name}) left: {why}");
        }

        /// <summary>While set, the server neither answers nor sends (a hung server: its sockets stay open).</summary>
        public bool Silent { get; set; }

        public void OnPacket(Peer peer, byte[] data)
        {
            if (Silent || !Wire.TryHeader(data, out var id)) return;
            lock (_gate)
            {
                _byPeer.TryGetValue(peer, out var s);
                if (id == NetMsgId.ConnectHello)
                {
                    if (PacketCodec.TryDecode(data, out _, out var hello))
                        HandleHello(peer, s, (ConnectHello)hello);
                    return;
                }
                if (s == null)
                {
                    if (id != NetMsgId.Ping && id != NetMsgId.DisconnectNotify)
                        peer.Send(Wire.Encode(NetMsgId.DisconnectNotify, new DisconnectNotify { PlayerId = 0, Reason = "SESSION_EXPIRED" }));
                    else if (id == NetMsgId.Ping && PacketCodec.TryDecode(data, out _, out var ping0))
                        SendPong(peer, (Ping)ping0);
                    return;
                }
                try
                {
                    Dispatch(s, id, data);
                }
                catch (Exception ex)
                {
                    Log.Warn("Game", $"{id} from player {s.PlayerId} failed: {ex.Message}");
                }
            }
        }

        private void Dispatch(Session s, NetMsgId id, byte[] data)
        {
            if (!PacketCodec.TryDecode(data, out _, out var msg))
            {
                Log.Warn("Game", $"Could not decode {id} ({(ushort)id}) from player {s.PlayerId}");
                return;
            }
            switch (msg)
            {
                case Ping p: SendPong(s.Peer, p); break;
                case InputCmd c: HandleInput(s, c); break;
                case DisconnectNotify _: s.Peer.Close(); RemoveSession(s, "said goodbye"); break;
                case RequestItemDefinitions _: SendItemDefinitions(s); break;
                case RequestInventoryPacket _: SendInventory(s); break;
                case RequestStorageId r: HandleRequestStorageId(s, r); break;
                case SectorServiceAreasRequest r: SendServiceAreas(s, r); break;
                case ServiceProviderRequest r: HandleServiceProviderRequest(s, r); break;
                case ActivityStateRequest r: HandleActivityState(s, r); break;
                case SectorJumpRequest r: HandleSectorJump(s, r); break;
                case UpdateShipVisualsPacket r: HandleShipVisuals(s, r); break;
                case BarrelExitSync r: HandleBarrelSync(s, r); break;
                case RequestAction r: HandleRequestAction(s, r); break;
                case InventoryMovePacket r: HandleMove(s, r); break;
                case PurchaseStoragePacket r: HandlePurchaseStorage(s, r); break;
                case StorageRenameRequestPacket r: HandleRenameStorage(s, r); break;
                case ConsumeItemPacket r: HandleConsume(s, r); break;
                case UninstallModulePacket r: HandleUninstall(s, r); break;
                default:
                    if (!DispatchServices(s, msg))
                        Log.Info("Game", $"No handler for {id} from player {s.PlayerId}");
                    break;
            }
        }

        private static void SendPong(Peer peer, Ping p)
        {
            peer.Send(Wire.Encode(NetMsgId.Pong, new Pong { Seq = p.Seq, ClientTimeMsUtc = p.ClientTimeMsUtc, ServerTimeMsUtc = Wire.NowMs() }));
        }

        private void HandleHello(Peer peer, Session existing, ConnectHello hello)
        {
            // The client resends its hello until the accept arrives, and again on a resync: answer
            // an already-known socket with a fresh accept for the same player.
            if (existing != null)
            {
                SendAccept(existing);
                return;
            }

            Account account = null;
            if (!string.IsNullOrEmpty(hello.AccessToken))
            {
                account = _accounts.ValidateAccessToken(hello.AccessToken, out var error);
                if (account == null)
                {
                    Log.Info("Game", $"Refused hello from {peer.Remote}: {error}");
                    peer.Send(Wire.Encode(NetMsgId.DisconnectNotify, new DisconnectNotify { Reason = error }));
                    peer.Close();
                    return;
                }
            }

            string key = account != null ? "acc:" + account.Id : "guest:" + (string.IsNullOrEmpty(hello.ClientId) ? peer.Id.ToString() : hello.ClientId);
            // The server settings' player cap applies to newcomers; staff always get in.
            bool staff = (account?.Role ?? 0) >= (int)UserRole.Moderator;
            int others = _sessions.Values.Count(o => o.Profile.Key != key);
            string refusal = !staff && Settings.MaxPlayers > 0 && others >= Settings.MaxPlayers ? "SERVER_FULL" : null;
            if (refusal != null)
            {
                Log.Info("Game", $"Refused hello from {peer.Remote}: {refusal}");
                peer.Send(Wire.Encode(NetMsgId.DisconnectNotify, new DisconnectNotify { Reason = refusal }));
                peer.Close();
                return;
            }
            // One session per account: the older socket is told why and dropped.
            foreach (var other in _sessions.Values.Where(o => o.Profile.Key == key).ToList())
            {
                other.Peer.Send(Wire.Encode(NetMsgId.DisconnectNotify, new DisconnectNotify { PlayerId = other.PlayerId, Reason = "Signed in from another client" }));
                other.Peer.Close();
                RemoveSession(other, "replaced by a new connection");
            }

            string name = account?.Username ?? (string.IsNullOrWhiteSpace(hello.PlayerName) || hello.PlayerName == "Unknown" ? "Guest" + peer.Id : hello.PlayerName.Trim());
            var profile = GetProfile(key, account, name);
            var s = new Session
            {
                Peer = peer,
                PlayerId = _nextPlayerId++,
                Account = account,
                Profile = profile,
                Name = name,
                Role = account?.Role ?? 0,
                Position = V(_data.SpawnPosition),
                Rotation = Q(_data.SpawnRotation),
                LastInputMs = Wire.NowMs(),
            };
            peer.Tag = s;
            _byPeer[peer] = s;
            _sessions[s.PlayerId] = s;
            RecomputeStats(s, restore: true);
            Log.Info("Game", $"Player {s.PlayerId} joined as {s.Name} (role {s.Role}{(account == null ? ", guest" : "")}{(hello.TutorialInProgress ? ", in the tutorial" : "")})");

            SendAccept(s);
            s.Peer.Send(Wire.Encode(NetMsgId.AsteroidField, new AsteroidField { Asteroids = AsteroidGenerator.Generate(_data.SectorSeed), ServerTimeMsUtc = Wire.NowMs() }));

            // Everyone learns the newcomer's ship, and the newcomer learns everyone's.
            var mine = VisualsOf(s);
            foreach (var o in _sessions.Values)
            {
                if (o == s) continue;
                o.Peer.Send(Wire.Encode(NetMsgId.UpdateShipVisuals, mine));
                s.Peer.Send(Wire.Encode(NetMsgId.UpdateShipVisuals, VisualsOf(o)));
            }
        }

        private void SendAccept(Session s)
        {
            s.Peer.Send(Wire.Encode(NetMsgId.ConnectAccept, new ConnectAccept
            {
                ProtocolVersion = 1,
                PlayerId = s.PlayerId,
                ServerTickRateHz = TickRateHz,
                SnapshotRateHz = _snapshotRateHz,
                SectorId = _data.SectorId,
                SectorSeed = _data.SectorSeed,
                ServerTimeMsUtc = Wire.NowMs(),
                ServerTickAtSend = _tick,
                SpawnPosition = s.Position,
                SpawnRotation = s.Rotation,
                ShipVisualDNA = s.Profile.ActiveShip?.Dna ?? string.Empty,
                ShipStats = s.Stats,
                SessionRole = s.Role,
            }));
        }

        private UpdateShipVisualsPacket VisualsOf(Session s) => new UpdateShipVisualsPacket
        {
            EntityId = s.PlayerId,
            DnaString = s.Dead ? ShipVisualDNA.StripModules(s.Profile.ActiveShip?.Dna ?? "") : s.Profile.ActiveShip?.Dna ?? string.Empty,
            Timestamp = Wire.NowMs(),
            PlayerDisplayName = s.Name,
        };

        private void BroadcastVisuals(Session s)
        {
            var pkt = Wire.Encode(NetMsgId.UpdateShipVisuals, VisualsOf(s));
            foreach (var o in _sessions.Values) o.Peer.Send(pkt);
        }

        private void Broadcast(byte[] packet, Session except = null)
        {
            foreach (var o in _sessions.Values)
                if (o != except) o.Peer.Send(packet);
        }

        // ───────────────────────── profiles and inventory ─────────────────────────

        private Profile GetProfile(string key, Account account, string name)
        {
            if (_profiles.TryGetValue(key, out var p)) return p;
            p = new Profile { Key = key, AccountId = account?.Id ?? Guid.Empty, Name = name };
            var station = _data.Stations.FirstOrDefault();
            p.LastStationId = station?.Id ?? string.Empty;
            var home = NewStorage(p, (station?.Name ?? "Station") + " Storage", station?.Id ?? string.Empty, _data.StationStorageCapacity, 0);
            p.DefaultStorageId = home.Id;
            var ship = AddShip(p, "Shuttle One", ShipVisualDNA.ResolveStartingDna(_data.StarterDna));
            p.ActiveShipSlot = ship.SlotId;
            foreach (var g in _data.StarterItems)
                AddItem(p, home.Id, g.Id, g.Units);
            foreach (int id in _data.StartUnlocked) p.Unlocked.Add(id);
            _profiles[key] = p;
            return p;
        }

        private StorageBox NewStorage(Profile p, string name, string provider, float capacity, int shipSlot)
        {
            var box = new StorageBox { Id = "stor-" + (_nextStorage++).ToString("D5"), Name = name, ProviderId = provider ?? string.Empty, Capacity = capacity, ShipSlotId = shipSlot };
            p.Storages[box.Id] = box;
            return box;
        }

        private ShipRecord AddShip(Profile p, string name, string dna)
        {
            int slot = p.Ships.Count == 0 ? 1 : p.Ships.Max(x => x.SlotId) + 1;
            var cargo = NewStorage(p, name + " Cargo", string.Empty, CargoCapacityOf(dna), slot);
            var ship = new ShipRecord { SlotId = slot, Name = name, Dna = dna, CargoStorageId = cargo.Id, CreatedMs = Wire.NowMs() };
            p.Ships.Add(ship);
            return ship;
        }

        private float CargoCapacityOf(string dna)
        {
            float cap = 0f;
            foreach (var m in ShipVisualDNA.DecodeModules(dna ?? ""))
                cap += _data.ItemByName(m.PrefabName)?.ModuleStats?.StorageCapacity ?? 0f;
            return cap > 0 ? cap : _data.ShipCargoCapacity;
        }

        private static string NewInstanceId() => Guid.NewGuid().ToString("N");

        /// <summary>Adds units to a storage, topping up existing stacks first, then new stacks of MaxStack.</summary>
        private void AddItem(Profile p, string storageId, int defId, int units, string metaTag = null)
        {
            if (units <= 0) return;
            var def = _data.Item(defId);
            int max = def?.MaxStack > 0 ? def.MaxStack : int.MaxValue;
            foreach (var it in p.Items.Where(i => i.StorageId == storageId && i.DefinitionId == defId && i.MetaTag == metaTag))
            {
                int room = max - it.Quantity;
                if (room <= 0) continue;
                int add = Math.Min(room, units);
                it.Quantity += add;
                units -= add;
                if (units == 0) return;
            }
            while (units > 0)
            {
                int add = Math.Min(max, units);
                p.Items.Add(new ItemInstance { InstanceId = NewInstanceId(), DefinitionId = defId, Quantity = add, StorageId = storageId, SlotIndex = p.Items.Count(i => i.StorageId == storageId), MetaTag = metaTag });
                units -= add;
            }
        }

        private int CountItem(Profile p, int defId, string storageId = null)
            => p.Items.Where(i => i.DefinitionId == defId && (storageId == null || i.StorageId == storageId)).Sum(i => i.Quantity);

        /// <summary>Takes units from the given storage (or any storage when null); false and no change when short.</summary>
        private bool TakeItem(Profile p, int defId, int units, string storageId = null)
        {
            if (units <= 0) return true;
            if (CountItem(p, defId, storageId) < units) return false;
            foreach (var it in p.Items.Where(i => i.DefinitionId == defId && (storageId == null || i.StorageId == storageId)).OrderBy(i => i.Quantity).ToList())
            {
                int take = Math.Min(it.Quantity, units);
                it.Quantity -= take;
                units -= take;
                if (it.Quantity == 0) p.Items.Remove(it);
                if (units == 0) break;
            }
            return true;
        }

        private int Credits(Profile p) => CountItem(p, 1, p.DefaultStorageId);

        private float UsedVolume(Profile p, string storageId)
            => p.Items.Where(i => i.StorageId == storageId).Sum(i => _data.VolumeOf(i.DefinitionId) * i.Quantity);

        private bool Fits(Profile p, string storageId, int defId, int units)
        {
            if (!p.Storages.TryGetValue(storageId, out var box)) return false;
            return UsedVolume(p, storageId) + _data.VolumeOf(defId) * units <= box.Capacity + 0.0001f;
        }

        private void SendInventory(Session s)
        {
            var p = s.Profile;
            s.Peer.Send(Wire.Encode(NetMsgId.Inventory, new InventoryPacket
            {
                PlayerId = s.PlayerId,
                Items = p.Items.Select(i => new ItemInstance { InstanceId = i.InstanceId, DefinitionId = i.DefinitionId, Quantity = i.Quantity, StorageId = i.StorageId, SlotIndex = i.SlotIndex, MetaTag = i.MetaTag, CustomData = new Dictionary<string, string>(i.CustomData ?? new Dictionary<string, string>()) }).ToList(),
                ServerTimeMsUtc = Wire.NowMs(),
                StorageNames = p.Storages.Values.ToDictionary(b => b.Id, b => b.Name),
                StorageProviders = p.Storages.Values.ToDictionary(b => b.Id, b => b.ProviderId ?? string.Empty),
                DefaultStorageId = p.DefaultStorageId,
                StorageCapacities = p.Storages.Values.ToDictionary(b => b.Id, b => b.Capacity),
                StorageUsedVolumes = p.Storages.Values.ToDictionary(b => b.Id, b => UsedVolume(p, b.Id)),
                ActiveShipSlotId = p.ActiveShipSlot,
                ActiveShipCargoStorageId = p.ActiveShip?.CargoStorageId ?? string.Empty,
                StorageShipSlotIds = p.Storages.Values.Where(b => b.ShipSlotId > 0).ToDictionary(b => b.Id, b => b.ShipSlotId),
            }));
        }

        private void SendItemDefinitions(Session s)
        {
            var defs = _data.Definitions;
            for (int i = 0; i < defs.Count; i += ItemBatchSize)
            {
                s.Peer.Send(Wire.Encode(NetMsgId.ItemDefinitionsList, new ItemDefinitionsList
                {
                    TotalCount = defs.Count,
                    Items = defs.Skip(i).Take(ItemBatchSize).ToList(),
                }));
            }
        }

        private void HandleRequestStorageId(Session s, RequestStorageId r)
        {
            // Each of the ship's container slots gets its own storage, made on first request.
            if (!s.Profile.ShipSlotStorages.TryGetValue(r.SlotIndex, out var id))
            {
                var box = NewStorage(s.Profile, $"Container {r.SlotIndex + 1}", string.Empty, 20f, 0);
                id = box.Id;
                s.Profile.ShipSlotStorages[r.SlotIndex] = id;
            }
            s.Peer.Send(Wire.Encode(NetMsgId.StorageIdAssigned, new StorageIdAssigned { SlotIndex = r.SlotIndex, StorageId = id, ServerTimeMsUtc = Wire.NowMs() }));
        }

        private void HandleMove(Session s, InventoryMovePacket r)
        {
            var p = s.Profile;
            var item = p.Items.FirstOrDefault(i => i.InstanceId == r.ItemInstanceId);
            if (item == null || string.IsNullOrEmpty(r.TargetStorageId) || !p.Storages.ContainsKey(r.TargetStorageId) || item.StorageId == r.TargetStorageId)
            {
                Log.Info("Game", $"Move refused for player {s.PlayerId}: {r.ItemInstanceId} -> {r.TargetStorageId}");
                SendInventory(s);
                return;
            }
            int units = r.Units <= 0 || r.Units > item.Quantity ? item.Quantity : r.Units;
            // Only what fits moves; a target that takes nothing leaves the stack where it was.
            float per = _data.VolumeOf(item.DefinitionId);
            if (per > 0)
            {
                var box = p.Storages[r.TargetStorageId];
                int room = (int)Math.Floor((box.Capacity - UsedVolume(p, box.Id)) / per + 0.0001f);
                units = Math.Min(units, Math.Max(0, room));
            }
            if (units > 0)
            {
                if (units == item.Quantity && !p.Items.Any(i => i != item && i.StorageId == r.TargetStorageId && i.DefinitionId == item.DefinitionId && i.MetaTag == item.MetaTag))
                {
                    item.StorageId = r.TargetStorageId;
                }
                else
                {
                    item.Quantity -= units;
                    if (item.Quantity == 0) p.Items.Remove(item);
                    AddItem(p, r.TargetStorageId, item.DefinitionId, units, item.MetaTag);
                }
            }
            SendInventory(s);
        }

        private void HandlePurchaseStorage(Session s, PurchaseStoragePacket r)
        {
            var p = s.Profile;
            var station = _data.Station(r.ServiceProviderId);
            if (station == null || !TakeItem(p, 1, _data.StoragePrice, p.DefaultStorageId))
            {
                Log.Info("Game", $"Storage purchase refused for player {s.PlayerId} (credits {Credits(p)}, price {_data.StoragePrice})");
                SendInventory(s);
                return;
            }
            string name = string.IsNullOrWhiteSpace(r.BoxName) ? $"Storage {p.Storages.Count + 1}" : r.BoxName.Trim();
            var box = NewStorage(p, name, station.Id, _data.StationStorageCapacity, 0);
            // 999 marks a direct purchase for the client.
            s.Peer.Send(Wire.Encode(NetMsgId.StorageIdAssigned, new StorageIdAssigned { SlotIndex = 999, StorageId = box.Id, ServerTimeMsUtc = Wire.NowMs() }));
            SendInventory(s);
        }

        private void HandleRenameStorage(Session s, StorageRenameRequestPacket r)
        {
            if (s.Profile.Storages.TryGetValue(r.StorageId ?? "", out var box) && !string.IsNullOrWhiteSpace(r.NewName))
                box.Name = r.NewName.Trim().Length > 40 ? r.NewName.Trim().Substring(0, 40) : r.NewName.Trim();
            SendInventory(s);
        }

        private void HandleConsume(Session s, ConsumeItemPacket r)
        {
            var p = s.Profile;
            var def = _data.Item(r.DefinitionId);
            int units = Math.Max(1, r.Quantity);
            string from = string.IsNullOrEmpty(r.SourceStorageId) ? null : r.SourceStorageId;
            if (def == null || !TakeItem(p, r.DefinitionId, units, from))
            {
                Log.Info("Game", $"Consume refused for player {s.PlayerId}: def {r.DefinitionId} x{units}");
                SendInventory(s);
                return;
            }
            // Installing a module: consuming it adds it to the active ship at the given pose.
            if (def.Type == ItemType.Module && p.ActiveShip != null)
            {
                var mods = ShipVisualDNA.DecodeModules(p.ActiveShip.Dna);
                mods.Add(new ShipModuleData { PrefabName = def.Name, PosX = r.TargetPosition.X, PosY = r.TargetPosition.Y, PosZ = r.TargetPosition.Z, RotX = r.TargetRotation.X, RotY = r.TargetRotation.Y, RotZ = r.TargetRotation.Z, Size = r.ModuleSize > 0 ? r.ModuleSize : 1 });
                SetShipDna(s, ShipVisualDNA.Encode(mods, ShipVisualDNA.GetShipName(p.ActiveShip.Dna), ShipVisualDNA.GetShipScale(p.ActiveShip.Dna)));
            }
            SendInventory(s);
        }

        private void HandleUninstall(Session s, UninstallModulePacket r)
        {
            var p = s.Profile;
            var ship = p.ActiveShip;
            var def = _data.ItemByName(r.PrefabName);
            if (ship == null || def == null)
            {
                SendInventory(s);
                return;
            }
            var mods = ShipVisualDNA.DecodeModules(ship.Dna);
            // The module nearest to the given position with that name comes off.
            int best = -1;
            float bestD = float.MaxValue;
            for (int i = 0; i < mods.Count; i++)
            {
                if (!string.Equals(mods[i].PrefabName, r.PrefabName, StringComparison.OrdinalIgnoreCase)) continue;
                float dx = mods[i].PosX - r.TargetPosition.X, dy = mods[i].PosY - r.TargetPosition.Y, dz = mods[i].PosZ - r.TargetPosition.Z;
                float d = dx * dx + dy * dy + dz * dz;
                if (d < bestD) { bestD = d; best = i; }
            }
            if (best >= 0)
            {
                mods.RemoveAt(best);
                AddItem(p, p.DefaultStorageId, def.Id, 1);
                SetShipDna(s, ShipVisualDNA.Encode(mods, ShipVisualDNA.GetShipName(ship.Dna), ShipVisualDNA.GetShipScale(ship.Dna)));
            }
            SendInventory(s);
        }

        /// <summary>Changes the active ship's DNA, recomputes stats and tells everyone.</summary>
        private void SetShipDna(Session s, string dna)
        {
            var ship = s.Profile.ActiveShip;
            if (ship == null) return;
            ship.Dna = dna;
            if (s.Profile.Storages.TryGetValue(ship.CargoStorageId ?? "", out var cargo))
                cargo.Capacity = CargoCapacityOf(dna);
            RecomputeStats(s, restore: false);
            BroadcastVisuals(s);
            SendStats(s);
        }

        // ───────────────────────── ship stats ─────────────────────────

        private void RecomputeStats(Session s, bool restore)
        {
            var st = new ShipStatsSnapshot();
            float heatActive = 0;
            foreach (var m in ShipVisualDNA.DecodeModules(s.Profile.ActiveShip?.Dna ?? ""))
            {
                var ms = _data.ItemByName(m.PrefabName)?.ModuleStats;
                if (ms == null) continue;
                st.Mass += ms.Mass;
                st.Thrust += ms.Thrust;
                st.MaxSpeed += ms.MaxSpeedContribution;
                st.MaxStructure += ms.StructureValue;
                st.MaxShield += ms.ShieldValue;
                st.EnergyCapacity += ms.EnergyCapacity;
                st.EnergyGen += ms.EnergyProduction;
                st.EnergyDrain += ms.EnergyConsumptionActive;
                st.PassiveEnergyDrain += ms.EnergyConsumptionPassive;
                st.ResistancePem += ms.ResistancePem;
                st.ResistanceKinetic += ms.ResistanceKinetic;
                st.ResistanceHeat += ms.ResistanceHeat;
                st.StorageCapacity += ms.StorageCapacity;
                st.HarvestSpeed += ms.HarvestSpeed;
                st.Thermal_Capacity += ms.Thermal_Capacity;
                st.Heat_Generation_Passive += ms.Heat_Generation_Passive;
                st.Cooling_Capacity_Rate += ms.Cooling_Capacity_Rate;
                st.RadiationCapacity += ms.RadiationCapacity;
                heatActive += ms.Heat_Generation_Active;
            }
            st.Active_Heat_Generation_Rate = heatActive;
            st.Net_Heat_Rate = st.Heat_Generation_Passive - st.Cooling_Capacity_Rate;
            if (st.StorageCapacity <= 0) st.StorageCapacity = _data.ShipCargoCapacity;

            var old = s.Stats;
            float structure, shield;
            if (restore && s.Profile.StructureCurrent > 0)
            {
                structure = Math.Min(s.Profile.StructureCurrent, st.MaxStructure);
                shield = Math.Min(s.Profile.ShieldCurrent, st.MaxShield);
                s.Energy = st.EnergyCapacity;
            }
            else if (restore || old == null || old.MaxStructure <= 0)
            {
                structure = st.MaxStructure;
                shield = st.MaxShield;
                s.Energy = st.EnergyCapacity;
            }
            else
            {
                // A refit keeps the damage ratio.
                structure = old.MaxStructure > 0 ? old.CurrentStructure / old.MaxStructure * st.MaxStructure : st.MaxStructure;
                shield = old.MaxShield > 0 ? old.CurrentShield / old.MaxShield * st.MaxShield : st.MaxShield;
                s.Energy = Math.Min(s.Energy, st.EnergyCapacity);
            }
            st.CurrentStructure = s.Dead ? 0 : structure;
            st.CurrentShield = s.Dead ? 0 : shield;
            s.Stats = st;
            FillDynamicStats(s);
        }

        private void FillDynamicStats(Session s)
        {
            var st = s.Stats;
            st.CurrentEnergy = s.Energy;
            st.Current_Heat = s.Heat;
            st.CurrentRadiation = s.Radiation;
            st.ThermalState = ThermalOf(s.Heat, st.Thermal_Capacity);
        }

        private static ThermalState ThermalOf(float heat, float cap) => ThermalSimulation.GetState(heat, cap);

        private void SendStats(Session s)
        {
            FillDynamicStats(s);
            s.Peer.Send(Wire.Encode(NetMsgId.ShipStatsUpdate, s.Stats));
        }

        private void SaveVitals(Session s)
        {
            s.Profile.StructureCurrent = s.Stats.CurrentStructure;
            s.Profile.ShieldCurrent = s.Stats.CurrentShield;
        }

        // ───────────────────────── movement and sector ─────────────────────────

        private void HandleInput(Session s, InputCmd c)
        {
            if (s.Dead) return;
            long now = Wire.NowMs();
            float dt = Math.Clamp((now - s.LastInputMs) / 1000f, 0.001f, 1f);
            s.LastInputMs = now;
            bool hasPose = c.Position.X != 0 || c.Position.Y != 0 || c.Position.Z != 0 || c.Rotation.W != 0 || c.Rotation.X != 0 || c.Rotation.Y != 0 || c.Rotation.Z != 0;
            if (hasPose)
            {
                // The client flies its own ship; its reported pose is taken and the velocity derived.
                var prev = s.Position;
                s.Position = c.Position;
                if (c.Rotation.W != 0 || c.Rotation.X != 0 || c.Rotation.Y != 0 || c.Rotation.Z != 0)
                    s.Rotation = c.Rotation;
                s.Velocity = new Vec3f((s.Position.X - prev.X) / dt, (s.Position.Y - prev.Y) / dt, (s.Position.Z - prev.Z) / dt);
            }
            else
            {
                // No pose: integrate the axes (yaw and pitch in radians, forward thrust on MoveY).
                s.Rotation = FromYawPitch(c.Yaw, c.Pitch);
                float speed = Math.Max(s.Stats.MaxSpeed, 10f) * ((c.Buttons & InputButtons.Boost) != 0 ? 1.5f : 1f);
                var fwd = Rotate(s.Rotation, new Vec3f(0, 0, 1));
                var right = Rotate(s.Rotation, new Vec3f(1, 0, 0));
                var v = new Vec3f(fwd.X * c.MoveY * speed + right.X * c.MoveX * speed, fwd.Y * c.MoveY * speed + right.Y * c.MoveX * speed, fwd.Z * c.MoveY * speed + right.Z * c.MoveX * speed);
                if ((c.Buttons & InputButtons.Brake) != 0) v = default;
                s.Velocity = v;
                s.Position = new Vec3f(s.Position.X + v.X * dt, s.Position.Y + v.Y * dt, s.Position.Z + v.Z * dt);
            }
        }

        private void HandleActivityState(Session s, ActivityStateRequest r)
        {
            bool ok = r.RequestedState <= 3;
            if (ok) s.ActivityState = r.RequestedState;
            s.Peer.Send(Wire.Encode(NetMsgId.ActivityStateApproval, new ActivityStateApproval { PlayerId = s.PlayerId, ApprovedState = ok ? r.RequestedState : s.ActivityState, ServerTimeMsUtc = Wire.NowMs(), Approved = ok, Reason = ok ? string.Empty : "Unknown activity state" }));
        }

        private void HandleSectorJump(Session s, SectorJumpRequest r)
        {
            // This stand-in holds one sector: a jump lands the ship back at the sector's spawn.
            s.Position = V(_data.SpawnPosition);
            s.Rotation = Q(_data.SpawnRotation);
            s.Velocity = default;
            s.Peer.Send(Wire.Encode(NetMsgId.SectorJumpAck, new SectorJumpAck { PlayerId = s.PlayerId, NewSectorId = _data.SectorId, NewSectorSeed = _data.SectorSeed, SpawnPosition = s.Position, SpawnRotation = s.Rotation, ServerTimeMsUtc = Wire.NowMs(), ServerTick = _tick }));
        }

        /// <summary>
        /// A visuals update may rename or recolour the ship, never change its modules (module edits
        /// go through the hangar). Each repainted module costs a credit; the answer to a paint job
        /// is a console response, which the hangar's paint button waits for.
        /// </summary>
        private void HandleShipVisuals(Session s, UpdateShipVisualsPacket r)
        {
            var ship = s.Profile.ActiveShip;
            if (string.IsNullOrEmpty(r.DnaString) || ship == null) return;
            if (!ShipPaintPricing.TryCountPaintedModules(ShipVisualDNA.DecodeModules(ship.Dna), ShipVisualDNA.DecodeModules(r.DnaString), out int painted))
            {
                Log.Info("Game", $"Visuals update from player {s.PlayerId} changes modules; kept the ship as it is");
                s.Peer.Send(Wire.Encode(NetMsgId.UpdateShipVisuals, VisualsOf(s)));
                return;
            }
            int cost = painted * ShipPaintPricing.CreditsPerPaintedModule;
            if (cost > 0 && PaysCredits(s) && !TakeItem(s.Profile, ShipPaintPricing.GalacticCreditDefinitionId, cost, s.Profile.DefaultStorageId))
            {
                s.Peer.Send(Wire.Encode(NetMsgId.ConsoleResponse, new ConsoleResponsePacket { Success = false, Message = $"Painting {painted} module(s) costs {cost} credits." }));
                s.Peer.Send(Wire.Encode(NetMsgId.UpdateShipVisuals, VisualsOf(s)));
                return;
            }
            string name = ShipVisualDNA.GetShipName(r.DnaString);
            if (!string.IsNullOrWhiteSpace(name)) ship.Name = name;
            // The paint reply comes before the confirmed DNA, which ends the client's wait.
            if (painted > 0)
                s.Peer.Send(Wire.Encode(NetMsgId.ConsoleResponse, new ConsoleResponsePacket { Success = true, Message = $"Paint saved: {painted} module(s) for {cost} credits." }));
            SetShipDna(s, r.DnaString);
            if (painted > 0) SendInventory(s);
        }

        private void HandleBarrelSync(Session s, BarrelExitSync r)
        {
            s.BarrelIndices = r.DnaModuleIndices ?? Array.Empty<byte>();
            s.BarrelOffsets = r.OffsetsFromShip ?? Array.Empty<float>();
            Broadcast(Wire.Encode(NetMsgId.BarrelExitSyncBroadcast, new BarrelExitSync { PlayerId = s.PlayerId, DnaModuleIndices = s.BarrelIndices, OffsetsFromShip = s.BarrelOffsets }), s);
        }

        private void HandleRequestAction(Session s, RequestAction r)
        {
            s.Peer.Send(Wire.Encode(NetMsgId.ActionGranted, new ActionGranted { ActionType = r.ActionType ?? string.Empty, Duration = 1f }));
        }

        private void SendServiceAreas(Session s, SectorServiceAreasRequest r)
        {
            s.Peer.Send(Wire.Encode(NetMsgId.SectorServiceAreasResponse, new SectorServiceAreasPacket
            {
                Areas = _data.Stations.Select(st => new ServiceAreaDto { ServiceProviderId = st.Id, DisplayName = st.Name, PosX = st.Position[0], PosY = st.Position[1], PosZ = st.Position[2], Radius = st.Radius, Services = st.Services.ToList() }).ToList()
            }));
        }

        private void HandleServiceProviderRequest(Session s, ServiceProviderRequest r)
        {
            var pos = new Vec3f(r.PosX, r.PosY, r.PosZ);
            var st = _data.Stations.OrderBy(x => Dist(V(x.Position), pos)).FirstOrDefault(x => Dist(V(x.Position), pos) <= x.Radius);
            if (st != null) s.Profile.LastStationId = st.Id;
            s.Peer.Send(Wire.Encode(NetMsgId.ServiceProviderInfo, new ServiceProviderInfo { RequestId = r.RequestId ?? string.Empty, ServiceProviderId = st?.Id ?? string.Empty, DisplayName = st?.Name ?? string.Empty, ServiceRadius = st?.Radius ?? 0, Services = st?.Services.ToList() ?? new List<string>() }));
        }

        /// <summary>True when the player is inside the named station's service area (or any, when blank).</summary>
        private StationData StationInReach(Session s, string providerId)
        {
            var st = _data.Station(providerId);
            if (st == null) return null;
            return Dist(V(st.Position), s.Position) <= st.Radius * 1.5f ? st : null;
        }

        // ───────────────────────── tick and snapshots ─────────────────────────

        private void Tick()
        {
            if (Silent) return;
            lock (_gate)
            {
                try
                {
                    long now = Wire.NowMs();
                    float dt = Math.Clamp((now - _lastTickMs) / 1000f, 0f, 0.5f);
                    _lastTickMs = now;
                    _tick++;
                    Simulate(now, dt);
                    if (_tick % Math.Max(1, TickRateHz / _snapshotRateHz) == 0)
                        SendSnapshots(now);
                }
                catch (Exception ex)
                {
                    Log.Warn("Game", "Tick failed: " + ex);
                }
            }
        }

        private void Simulate(long now, float dt)
        {
            foreach (var s in _sessions.Values)
            {
                if (s.Dead) continue;
                var st = s.Stats;
                float net = st.EnergyGen - st.PassiveEnergyDrain;
                s.Energy = Math.Clamp(s.Energy + net * dt, 0, st.EnergyCapacity);
                s.Heat = Math.Max(0, s.Heat + st.Net_Heat_Rate * dt);
                if (now - s.LastFireMs > 3000 && st.CurrentShield < st.MaxShield)
                    st.CurrentShield = Math.Min(st.MaxShield, st.CurrentShield + st.MaxShield * 0.02f * dt);
            }

            if (_tick % TickRateHz == 0) CompleteResearch(now);
            UpdateRockets(now);
            CompleteManufactures(now);
            UpdateDynamicAsteroids(now);
            if (_tick % (TickRateHz / 2) == 0) SendNearbyCities();

            foreach (var e in _entities.Values.ToList())
            {
                if (e.DespawnAtMs > 0 && now >= e.DespawnAtMs)
                {
                    _entities.Remove(e.Id);
                    continue;
                }
                if (e.Dead)
                {
                    if (e.RespawnSeconds > 0 && now >= e.RespawnAtMs)
                    {
                        e.Dead = false;
                        e.Structure = e.StructureMax;
                        e.Shield = e.ShieldMax;
                        e.Position = e.Home;
                    }
                    continue;
                }
                if (e.Type == EntityTypes.Npc)
                {
                    // The NPC patrols a slow circle round its home point.
                    e.OrbitPhase += dt * 0.05f;
                    var next = new Vec3f(e.Home.X + 60f * (float)Math.Cos(e.OrbitPhase), e.Home.Y, e.Home.Z + 60f * (float)Math.Sin(e.OrbitPhase));
                    e.Velocity = dt > 0 ? new Vec3f((next.X - e.Position.X) / dt, 0, (next.Z - e.Position.Z) / dt) : default;
                    e.Position = next;
                    e.Rotation = FromYawPitch(-e.OrbitPhase, 0);
                    if (e.Shield < e.ShieldMax) e.Shield = Math.Min(e.ShieldMax, e.Shield + e.ShieldMax * 0.01f * dt);
                }
            }
        }

        private void SendSnapshots(long now)
        {
            var shared = new List<EntityState>();
            foreach (var e in _entities.Values)
            {
                if (e.Dead) continue;
                shared.Add(new EntityState
                {
                    EntityId = e.Id,
                    EntityType = e.Type,
                    Position = e.Position,
                    Rotation = e.Rotation,
                    Velocity = e.Velocity,
                    Hp = (ushort)Math.Clamp(e.Structure, 0, ushort.MaxValue),
                    Shields = (ushort)Math.Clamp(e.Shield, 0, ushort.MaxValue),
                    StructureCurrent = e.Structure,
                    StructureMax = e.StructureMax,
                    ShieldCurrent = e.Shield,
                    ShieldMax = e.ShieldMax,
                    StructurePrefabName = e.Type == EntityTypes.GmStructure ? e.Prefab : string.Empty,
                    GmEntityTemplateId = e.TemplateId,
                    GmEntityShipDna = e.Dna,
                    GmEntityDisplayName = e.Type == EntityTypes.Npc ? e.Name : string.Empty,
                    StructureOwnerName = e.OwnerName,
                    FactionDisplayName = e.Faction,
                    LootBoxOwnerPlayerId = e.LootOwnerPlayerId,
                    LootBoxAccessState = (byte)(e.LootOwnerPlayerId == 0 ? 0 : 1),
                });
            }

            foreach (var s in _sessions.Values)
            {
                var list = new List<EntityState>(shared.Count + _sessions.Count);
                foreach (var o in _sessions.Values)
                    list.Add(PlayerState(o, o == s));
                list.AddRange(shared);
                s.SnapshotSeq++;
                s.Peer.Send(Wire.Encode(NetMsgId.WorldSnapshot, new WorldSnapshot { ServerTick = _tick, ServerTimeMsUtc = now, Entities = list.ToArray(), SequenceNumber = s.SnapshotSeq }));
            }
        }

        private EntityState PlayerState(Session o, bool local)
        {
            var st = o.Stats;
            var flags = EntityFlags.None;
            if (local) flags |= EntityFlags.IsLocalPlayer;
            if (o.Dead) flags |= EntityFlags.IsDead;
            return new EntityState
            {
                EntityId = o.PlayerId,
                EntityType = EntityTypes.Player,
                Position = o.Position,
                Rotation = o.Rotation,
                Velocity = o.Velocity,
                Hp = (ushort)Math.Clamp(st.CurrentStructure, 0, ushort.MaxValue),
                Shields = (ushort)Math.Clamp(st.CurrentShield, 0, ushort.MaxValue),
                Flags = flags,
                EnergyCurrentMj = o.Energy,
                EnergyCapacityMj = st.EnergyCapacity,
                StructureCurrent = st.CurrentStructure,
                StructureMax = st.MaxStructure,
                ShieldCurrent = st.CurrentShield,
                ShieldMax = st.MaxShield,
                PlayerDisplayName = o.Name,
                WeaponFireSeq = o.WeaponFireSeq,
                FireTargetEntityId = o.FireTarget,
                FireAmmoDefId = o.FireAmmo,
                Current_Heat = o.Heat,
                Thermal_Capacity = st.Thermal_Capacity,
                ThermalState = ThermalOf(o.Heat, st.Thermal_Capacity),
                Net_Heat_Rate = st.Net_Heat_Rate,
                CurrentRadiation = o.Radiation,
                RadiationCapacity = st.RadiationCapacity,
            };
        }

        // ───────────────────────── sector contents ─────────────────────────

        private void SeedSector()
        {
            foreach (var n in _data.Npcs)
            {
                var e = new WorldEntity { Id = _nextEntityId++, Type = EntityTypes.Npc, Name = n.Name, TemplateId = n.TemplateId ?? string.Empty, Dna = n.Dna ?? string.Empty, DropTableId = n.DropTableId ?? string.Empty, Faction = n.Faction ?? string.Empty, Position = V(n.Position), Home = V(n.Position), Structure = n.Structure, StructureMax = n.Structure, Shield = n.Shield, ShieldMax = n.Shield, RespawnSeconds = 60 };
                _entities[e.Id] = e;
            }
            foreach (var st in _data.Structures)
            {
                var e = new WorldEntity { Id = _nextEntityId++, Type = EntityTypes.GmStructure, Prefab = st.Prefab, Name = st.Prefab, Position = V(st.Position), Home = V(st.Position), Structure = st.Structure, StructureMax = st.Structure, Shield = st.Shield, ShieldMax = st.Shield, RespawnSeconds = st.RespawnSeconds };
                _entities[e.Id] = e;
            }
            foreach (var lb in _data.LootBoxes)
                SpawnSeededLootBox(lb);
        }

        /// <summary>A loot box from the data file: it stays until emptied.</summary>
        private void SpawnSeededLootBox(LootBoxData seed)
        {
            var e = SpawnLootBox(V(seed.Position), 0, seed.Items);
            e.DespawnAtMs = 0;
            _seededLootBoxes[e.Id] = seed;
        }

        /// <summary>An emptied box from the data file comes back full at once (each new pilot's tutorial loots one).</summary>
        private void RestockSeededLootBox(int emptiedId)
        {
            if (_seededLootBoxes.Remove(emptiedId, out var seed)) SpawnSeededLootBox(seed);
        }

        private WorldEntity SpawnLootBox(Vec3f pos, int ownerPlayerId, IEnumerable<ItemUnits> items)
        {
            var e = new WorldEntity { Id = _nextEntityId++, Type = EntityTypes.GmStructure, Prefab = "LootBox", Name = "Loot Box", Position = pos, Home = pos, Structure = 1, StructureMax = 1, LootOwnerPlayerId = ownerPlayerId, DespawnAtMs = Wire.NowMs() + 10 * 60 * 1000 };
            foreach (var it in items) e.Loot.Add(new ItemUnits { Id = it.Id, Units = it.Units });
            _entities[e.Id] = e;
            return e;
        }

        // ───────────────────────── math ─────────────────────────

        internal static Vec3f V(float[] a) => a == null || a.Length < 3 ? default : new Vec3f(a[0], a[1], a[2]);
        internal static Quatf Q(float[] a) => a == null || a.Length < 4 ? new Quatf(0, 0, 0, 1) : new Quatf(a[0], a[1], a[2], a[3]);

        internal static float Dist(Vec3f a, Vec3f b)
        {
            float dx = a.X - b.X, dy = a.Y - b.Y, dz = a.Z - b.Z;
            return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        /// <summary>Rotation from yaw about Y then pitch about X (radians), as the engine orders Euler angles.</summary>
        internal static Quatf FromYawPitch(float yaw, float pitch)
        {
            float cy = (float)Math.Cos(yaw / 2), sy = (float)Math.Sin(yaw / 2);
            float cp = (float)Math.Cos(pitch / 2), sp = (float)Math.Sin(pitch / 2);
            // q = qYaw * qPitch
            return new Quatf(cy * sp, sy * cp, -sy * sp, cy * cp);
        }

        internal static Vec3f Rotate(Quatf q, Vec3f v)
        {
            float x = q.X * 2f, y = q.Y * 2f, z = q.Z * 2f;
            float xx = q.X * x, yy = q.Y * y, zz = q.Z * z, xy = q.X * y, xz = q.X * z, yz = q.Y * z, wx = q.W * x, wy = q.W * y, wz = q.W * z;
            return new Vec3f(
                (1f - (yy + zz)) * v.X + (xy - wz) * v.Y + (xz + wy) * v.Z,
                (xy + wz) * v.X + (1f - (xx + zz)) * v.Y + (yz - wx) * v.Z,
                (xz - wy) * v.X + (yz + wx) * v.Y + (1f - (xx + yy)) * v.Z);
        }
    }
}
