// Stand-in for the game's servers: game-master and developer requests, each checked against the
// sender's role (answered Denied below it), and the server settings behind the published list.
using System;
using System.Collections.Generic;
using System.Linq;
using VelteDor.Shared.Gameplay;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Stubs.GameServer
{
    public sealed class ServerSettings
    {
        public string Name = "Velte Local";
        public string Tags = "local";
        public bool Published;
        public bool Register;
        public bool Registered;
        public string PublicUrl = string.Empty;
        public string JoinCode = string.Empty;
        /// <summary>The code of the UDP way in: it resolves to an introduction (punch code) only.</summary>
        public string UdpJoinCode = string.Empty;
        public int MaxPlayers = 32;
        public bool GatesOpen = true;
        public string[] TagList() => (Tags ?? string.Empty).Split(new[] { ' ', ',', '#' }, StringSplitOptions.RemoveEmptyEntries);
    }

    public sealed partial class GameWorld
    {
        private const int Moderator = (int)UserRole.Moderator;
        private const int GameMaster = (int)UserRole.GameMaster;
        private const int Admin = (int)UserRole.Admin;
        private const int Developer = (int)UserRole.Developer;
        private const string Denied = "Your role does not allow this.";

        private readonly Dictionary<string, DropTableDto> _dropTables = new Dictionary<string, DropTableDto>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, EntityTemplateDto> _templates = new Dictionary<string, EntityTemplateDto>(StringComparer.OrdinalIgnoreCase);
        private long _nextDropEntry = 1;

        public ServerSettings Settings { get; } = new ServerSettings();

        private void SeedGmData()
        {
            foreach (var t in _data.DropTables)
            {
                _dropTables[t.Id] = new DropTableDto
                {
                    DropTableId = t.Id,
                    Description = t.Description ?? string.Empty,
                    RollCount = (byte)Math.Clamp(t.RollCount, 1, 255),
                    Entries = t.Entries.Select(e => new DropTableEntryDto { EntryId = _nextDropEntry++, ExecutionMode = "Loot", ItemId = e.ItemId, DropChance = e.Chance, MinQuantity = e.Min, MaxQuantity = e.Max }).ToList(),
                };
            }
            foreach (var n in _data.Npcs.Where(n => !string.IsNullOrEmpty(n.TemplateId)))
            {
                _templates[n.TemplateId] = new EntityTemplateDto
                {
                    EntityId = n.TemplateId,
                    Name = n.Name,
                    Description = "Sector NPC",
                    DropTableId = n.DropTableId ?? string.Empty,
                    DnaTemplateJson = n.Dna ?? string.Empty,
                    OverriddenStatsJson = $"{{\"structure\":{n.Structure.ToString(System.Globalization.CultureInfo.InvariantCulture)},\"shield\":{n.Shield.ToString(System.Globalization.CultureInfo.InvariantCulture)}}}",
                    Behavior = "Defensive",
                    AmmoInventory = new List<int>(),
                    CombatStyle = "FullLaser",
                };
            }
        }

        private bool DispatchGm(Session s, object msg)
        {
            switch (msg)
            {
                case GmCheatsGetRequest _:
                    Reply(s, NetMsgId.GmCheatsResponse, s.Role >= GameMaster ? new GmCheatsResponse { EnabledFlags = s.Profile.Cheats } : new GmCheatsResponse { Denied = true, Error = Denied });
                    return true;
                case GmCheatsSetRequest r:
                    if (s.Role >= GameMaster) s.Profile.Cheats = r.EnabledFlags;
                    Reply(s, NetMsgId.GmCheatsResponse, s.Role >= GameMaster ? new GmCheatsResponse { EnabledFlags = s.Profile.Cheats } : new GmCheatsResponse { Denied = true, Error = Denied });
                    return true;
                case GmStructureSpawnRequest r: HandleStructureSpawn(s, r); return true;
                case GmStructureDespawnRequest r: HandleStructureDespawn(s, r); return true;
                case GmUserSearchRequest r: HandleUserSearch(s, r); return true;
                case GmUserActionRequest r: HandleUserAction(s, r); return true;
                case GmCreativeGiveItemRequest r: HandleCreativeGive(s, r); return true;
                case GmStoreCatalogGetRequest r:
                {
                    var list = Listings(r.ServiceProviderId);
                    Reply(s, NetMsgId.GmStoreCatalogGetResponse, s.Role < GameMaster ? new GmStoreCatalogGetResponse { ServiceProviderId = r.ServiceProviderId ?? string.Empty, Denied = true, Error = Denied }
                        : new GmStoreCatalogGetResponse { ServiceProviderId = r.ServiceProviderId ?? string.Empty, Listings = list == null ? new List<StoreListingDto>() : ToDtos(list), Error = list == null ? "Unknown station." : null });
                    return true;
                }
                case GmStoreCatalogAddRequest r: HandleStoreMutate(s, r.ServiceProviderId, list =>
                {
                    if (_data.Item(r.DefinitionId) == null) return "Unknown item.";
                    if (r.PriceCredits < 0 || r.Units <= 0) return "Price must be 0 or more and units 1 or more.";
                    list.RemoveAll(x => x.Id == r.DefinitionId);
                    list.Add(new StoreData { Id = r.DefinitionId, Price = r.PriceCredits, Units = r.Units });
                    return null;
                }); return true;
                case GmStoreCatalogRemoveRequest r: HandleStoreMutate(s, r.ServiceProviderId, list => list.RemoveAll(x => x.Id == r.DefinitionId) > 0 ? null : "That item is not listed."); return true;
                case GmDropTablesGetRequest _:
                    Reply(s, NetMsgId.GmDropTablesGetResponse, s.Role >= Developer ? new GmDropTablesGetResponse { Tables = _dropTables.Values.ToList() } : new GmDropTablesGetResponse { Denied = true, Error = Denied });
                    return true;
                case GmDropTableSaveRequest r: HandleDropTableSave(s, r); return true;
                case GmDropTableDeleteRequest r:
                {
                    string error = s.Role < Developer ? Denied : _dropTables.Remove(r.DropTableId ?? "") ? null : "No such drop table.";
                    Reply(s, NetMsgId.GmDropTableDeleteResponse, new GmDropTableDeleteResponse { Success = error == null, Error = error, Denied = s.Role < Developer, Tables = s.Role < Developer ? new List<DropTableDto>() : _dropTables.Values.ToList() });
                    return true;
                }
                case GmEntityTemplatesGetRequest _:
                    Reply(s, NetMsgId.GmEntityTemplatesGetResponse, s.Role >= Developer ? new GmEntityTemplatesGetResponse { Templates = _templates.Values.ToList() } : new GmEntityTemplatesGetResponse { Denied = true, Error = Denied });
                    return true;
                case GmEntityTemplateSaveRequest r: HandleTemplateSave(s, r); return true;
                case GmEntityTemplateDeleteRequest r:
                {
                    string error = s.Role < Developer ? Denied : _templates.Remove(r.EntityId ?? "") ? null : "No such template.";
                    Reply(s, NetMsgId.GmEntityTemplateDeleteResponse, new GmEntityTemplateDeleteResponse { Success = error == null, Error = error, Denied = s.Role < Developer, Templates = s.Role < Developer ? new List<EntityTemplateDto>() : _templates.Values.ToList() });
                    return true;
                }
                case GmEntitySpawnRequest r: HandleEntitySpawn(s, r); return true;
                case GmUpdateStatusRequest _: HandleUpdateStatus(s); return true;
                case GmServerSettingsRequest r: HandleServerSettings(s, r); return true;
                case DropTablesReloadRequest _:
                    Log.Info("Gm", $"Drop tables reload asked by {s.Name}: {_dropTables.Count} table(s) in memory");
                    return true;
            }
            return false;
        }

        /// <summary>A drop table as the server keeps it, or null.</summary>
        public DropTableDto GmDropTable(string id)
        {
            lock (_gate) return _dropTables.TryGetValue(id, out var t) ? t : null;
        }

        private static void Reply<T>(Session s, NetMsgId id, T body) => s.Peer.Send(Wire.Encode(id, body));

        // ───────────────────────── structures ─────────────────────────

        private void HandleStructureSpawn(Session s, GmStructureSpawnRequest r)
        {
            if (s.Role < GameMaster) { Reply(s, NetMsgId.GmStructureSpawnResponse, new GmStructureSpawnResponse { Denied = true, Error = Denied }); return; }
            if (string.IsNullOrWhiteSpace(r.PrefabName) || r.StructureHp <= 0) { Reply(s, NetMsgId.GmStructureSpawnResponse, new GmStructureSpawnResponse { Error = "A structure needs a prefab and structure points." }); return; }
            var e = new WorldEntity
            {
                Id = _nextEntityId++, Type = EntityTypes.GmStructure, Prefab = r.PrefabName.Trim(), Name = r.PrefabName.Trim(), OwnerName = s.Name,
                Position = r.Position, Home = r.Position, Structure = r.StructureHp, StructureMax = r.StructureHp, Shield = r.ShieldHp, ShieldMax = r.ShieldHp,
                ResistancePem = r.ResistancePem, ResistanceKinetic = r.ResistanceKinetic, ResistanceHeat = r.ResistanceHeat,
                DespawnAtMs = r.DespawnTimeSeconds > 0 ? Wire.NowMs() + (long)(r.DespawnTimeSeconds * 1000) : 0,
                RespawnSeconds = r.RespawnOnDestroy ? Math.Max(1f, r.RespawnDelaySeconds) : 0, DropTableId = r.DropTableId ?? string.Empty,
            };
            _entities[e.Id] = e;
            Reply(s, NetMsgId.GmStructureSpawnResponse, new GmStructureSpawnResponse { Success = true, EntityId = e.Id });
        }

        private void HandleStructureDespawn(Session s, GmStructureDespawnRequest r)
        {
            string error = s.Role < GameMaster ? Denied : _entities.TryGetValue(r.EntityId, out var e) && e.Type == EntityTypes.GmStructure ? null : "No such structure.";
            if (error == null) _entities.Remove(r.EntityId);
            Reply(s, NetMsgId.GmStructureDespawnResponse, new GmStructureDespawnResponse { Success = error == null, Error = error, Denied = s.Role < GameMaster });
        }

        // ───────────────────────── users ─────────────────────────

        private void HandleUserSearch(Session s, GmUserSearchRequest r)
        {
            if (s.Role < Moderator) { Reply(s, NetMsgId.GmUserSearchResponse, new GmUserSearchResponse { Denied = true, Error = Denied }); return; }
            string q = (r.Query ?? "").Trim();
            var online = new HashSet<Guid>(_sessions.Values.Where(x => x.Account != null).Select(x => x.Account.Id));
            var results = _accounts.All()
                .Where(a => q.Length == 0 || a.Username.Contains(q, StringComparison.OrdinalIgnoreCase) || a.Id.ToString().StartsWith(q, StringComparison.OrdinalIgnoreCase))
                .OrderBy(a => a.Username).Take(50)
                .Select(a => new GmUserSearchResultDto { AccountId = a.Id, Username = a.Username, DisplayName = a.Username, Role = a.Role, Status = a.Banned ? 1 : 0, IsOnline = online.Contains(a.Id), RoleExpiresAtUnixMs = 0 })
                .ToList();
            Reply(s, NetMsgId.GmUserSearchResponse, new GmUserSearchResponse { Results = results });
        }

        private void HandleUserAction(Session s, GmUserActionRequest r)
        {
            int need = r.Action switch { GmUserActionType.Kick => Moderator, GmUserActionType.Ban => GameMaster, GmUserActionType.DeleteAccount => Admin, _ => Developer };
            if (s.Role < need) { Reply(s, NetMsgId.GmUserActionResponse, new GmUserActionResponse { Denied = true, Error = Denied }); return; }
            var target = _accounts.Get(r.TargetAccountId);
            string error = null, message = null;
            if (target == null) error = "No such account.";
            else if (target.Id == s.Account?.Id && r.Action != GmUserActionType.SetAccountLevel) error = "You cannot do that to yourself.";
            else if (target.Role >= s.Role && target.Id != s.Account?.Id) error = "That account's role is not below yours.";
            else
            {
                var live = _sessions.Values.FirstOrDefault(x => x.Account?.Id == target.Id);
                string reason = string.IsNullOrWhiteSpace(r.Reason) ? "No reason given" : r.Reason.Trim();
                switch (r.Action)
                {
                    case GmUserActionType.Kick:
                        if (live == null) error = target.Username + " is not online.";
                        else { Kick(live, "Kicked: " + reason); message = target.Username + " was kicked."; }
                        break;
                    case GmUserActionType.Ban:
                        target.Banned = true;
                        target.BanReason = reason;
                        _accounts.RevokeAll(target.Id);
                        if (live != null) Kick(live, "Banned: " + reason);
                        message = target.Username + " is banned" + (r.DurationDays > 0 ? $" for {r.DurationDays} day(s)." : ".");
                        break;
                    case GmUserActionType.DeleteAccount:
                        target.Banned = true;
                        target.BanReason = "Account deleted";
                        _accounts.RevokeAll(target.Id);
                        _profiles.Remove("acc:" + target.Id);
                        if (live != null) Kick(live, "Account deleted");
                        message = target.Username + "'s account is deleted.";
                        break;
                    case GmUserActionType.SetAccountLevel:
                        if (r.TargetRole > s.Role) error = "You cannot grant a role above your own.";
                        else
                        {
                            _accounts.SetRole(target.Id.ToString(), r.TargetRole);
                            if (live != null) live.Role = r.TargetRole;
                            message = $"{target.Username} is now {(UserRole)r.TargetRole}.";
                        }
                        break;
                }
            }
            if (message != null) Log.Info("Gm", $"{s.Name}: {message}");
            Reply(s, NetMsgId.GmUserActionResponse, new GmUserActionResponse { Success = error == null, Error = error, Message = message ?? string.Empty });
        }

        private void Kick(Session target, string reason)
        {
            target.Peer.Send(Wire.Encode(NetMsgId.DisconnectNotify, new DisconnectNotify { PlayerId = target.PlayerId, Reason = reason }));
            target.Peer.Close();
            RemoveSession(target, reason);
        }

        // ───────────────────────── creative and store ─────────────────────────

        /// <summary>The creative panel is offered from moderator up, so the grant is allowed from there.</summary>
        private void HandleCreativeGive(Session s, GmCreativeGiveItemRequest r)
        {
            var p = s.Profile;
            string storage = string.IsNullOrEmpty(r.TargetStorageId) ? p.DefaultStorageId : r.TargetStorageId;
            string error = s.Role < Moderator ? Denied
                : _data.Item(r.DefinitionId) == null ? "Unknown item."
                : r.Units <= 0 ? "Give at least one unit."
                : !p.Storages.ContainsKey(storage) ? "Unknown storage."
                : null;
            if (error == null)
            {
                AddItem(p, storage, r.DefinitionId, r.Units);
                SendInventory(s);
            }
            Reply(s, NetMsgId.GmCreativeGiveItemResponse, new GmCreativeGiveItemResponse { Success = error == null, Denied = s.Role < Moderator, Error = error, DefinitionId = r.DefinitionId, Units = error == null ? r.Units : 0, StorageId = storage });
        }

        private void HandleStoreMutate(Session s, string stationId, Func<List<StoreData>, string> change)
        {
            var list = Listings(stationId);
            string error = s.Role < GameMaster ? Denied : list == null ? "Unknown station." : change(list);
            Reply(s, NetMsgId.GmStoreCatalogMutateResponse, new GmStoreCatalogMutateResponse { Success = error == null, Error = error, ServiceProviderId = stationId ?? string.Empty, Listings = list == null || s.Role < GameMaster ? new List<StoreListingDto>() : ToDtos(list), Denied = s.Role < GameMaster });
        }

        // ───────────────────────── drop tables, templates, spawning ─────────────────────────

        private void HandleDropTableSave(Session s, GmDropTableSaveRequest r)
        {
            var t = r.Table;
            string error = s.Role < Developer ? Denied
                : t == null || string.IsNullOrWhiteSpace(t.DropTableId) ? "A drop table needs an id."
                : (t.Entries ?? new List<DropTableEntryDto>()).Any(e => _data.Item(e.ItemId) == null) ? "A drop entry names an unknown item."
                : (t.Entries ?? new List<DropTableEntryDto>()).Any(e => e.DropChance < 0 || e.DropChance > 1 || e.MinQuantity < 0 || e.MaxQuantity < e.MinQuantity) ? "Chances are 0 to 1 and min must not exceed max."
                : null;
            if (error == null)
            {
                t.Entries ??= new List<DropTableEntryDto>();
                foreach (var e in t.Entries.Where(e => e.EntryId <= 0)) e.EntryId = _nextDropEntry++;
                if (t.RollCount == 0) t.RollCount = 1;
                _dropTables[t.DropTableId.Trim()] = t;
            }
            Reply(s, NetMsgId.GmDropTableSaveResponse, new GmDropTableSaveResponse { Success = error == null, Error = error, Denied = s.Role < Developer, Tables = s.Role < Developer ? new List<DropTableDto>() : _dropTables.Values.ToList() });
        }

        private void HandleTemplateSave(Session s, GmEntityTemplateSaveRequest r)
        {
            var t = r.Template;
            string error = s.Role < Developer ? Denied
                : t == null || string.IsNullOrWhiteSpace(t.EntityId) ? "A template needs an id."
                : !string.IsNullOrEmpty(t.DropTableId) && !_dropTables.ContainsKey(t.DropTableId) ? "Unknown drop table."
                : null;
            if (error == null) _templates[t.EntityId.Trim()] = t;
            Reply(s, NetMsgId.GmEntityTemplateSaveResponse, new GmEntityTemplateSaveResponse { Success = error == null, Error = error, Denied = s.Role < Developer, Templates = s.Role < Developer ? new List<EntityTemplateDto>() : _templates.Values.ToList() });
        }

        private WorldEntity SpawnFromTemplate(EntityTemplateDto t, Vec3f pos, float lifeMinutes, float respawnMinutes)
        {
            // Overridden stats are the developer tools' table: keys such as "structureMax",
            // "structure", "shieldMax", "shield" (any case), numbers or numeric text. Without them
            // the stats come from the template's DNA.
            float structure = 0, shield = 0, structureMax = 0, shieldMax = 0;
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(string.IsNullOrWhiteSpace(t.OverriddenStatsJson) ? "{}" : t.OverriddenStatsJson);
                foreach (var prop in doc.RootElement.EnumerateObject())
                {
                    float v = prop.Value.ValueKind == System.Text.Json.JsonValueKind.Number ? prop.Value.GetSingle()
                        : float.TryParse(prop.Value.ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float f) ? f : 0f;
                    if (string.Equals(prop.Name, "structure", StringComparison.OrdinalIgnoreCase)) structure = v;
                    else if (string.Equals(prop.Name, "shield", StringComparison.OrdinalIgnoreCase)) shield = v;
                    else if (string.Equals(prop.Name, "structureMax", StringComparison.OrdinalIgnoreCase)) structureMax = v;
                    else if (string.Equals(prop.Name, "shieldMax", StringComparison.OrdinalIgnoreCase)) shieldMax = v;
                }
            }
            catch (Exception) { }
            if (structureMax <= 0) structureMax = structure;
            if (shieldMax <= 0) shieldMax = shield;
            if (structure <= 0) structure = structureMax;
            if (shield <= 0) shield = shieldMax;
            if (structureMax <= 0)
            {
                structure = 0;
                foreach (var m in ShipVisualDNA.DecodeModules(t.DnaTemplateJson ?? ""))
                {
                    var ms = _data.ItemByName(m.PrefabName)?.ModuleStats;
                    structure += ms?.StructureValue ?? 0;
                    shield += ms?.ShieldValue ?? 0;
                }
                if (structure <= 0) structure = 100;
                structureMax = structure;
                shieldMax = shield;
            }
            var e = new WorldEntity
            {
                Id = _nextEntityId++, Type = EntityTypes.Npc, Name = string.IsNullOrEmpty(t.Name) ? t.EntityId : t.Name, TemplateId = t.EntityId, Dna = t.DnaTemplateJson ?? string.Empty,
                DropTableId = t.DropTableId ?? string.Empty, Position = pos, Home = pos, Structure = Math.Min(structure, structureMax), StructureMax = structureMax, Shield = Math.Min(shield, shieldMax), ShieldMax = shieldMax,
                DespawnAtMs = lifeMinutes > 0 ? Wire.NowMs() + (long)(lifeMinutes * 60000) : 0, RespawnSeconds = respawnMinutes * 60f,
            };
            _entities[e.Id] = e;
            return e;
        }

        private void HandleEntitySpawn(Session s, GmEntitySpawnRequest r)
        {
            if (s.Role < GameMaster) { Reply(s, NetMsgId.GmEntitySpawnResponse, new GmEntitySpawnResponse { Denied = true, Error = Denied }); return; }
            if (!_templates.TryGetValue(r.TemplateId ?? "", out var t)) { Reply(s, NetMsgId.GmEntitySpawnResponse, new GmEntitySpawnResponse { Error = "No such template." }); return; }
            var e = SpawnFromTemplate(t, r.Position, r.LifeCycleMinutes, r.RespawnDelayMinutes);
            Reply(s, NetMsgId.GmEntitySpawnResponse, new GmEntitySpawnResponse { Success = true, EntityId = e.Id });
        }

        // ───────────────────────── server status and settings ─────────────────────────

        private void HandleUpdateStatus(Session s)
        {
            if (s.Role < GameMaster) { Reply(s, NetMsgId.GmUpdateStatusResponse, new GmUpdateStatusResponse { Denied = true, Error = Denied }); return; }
            var asm = typeof(GameWorld).Assembly;
            string version = asm.GetName().Version?.ToString() ?? "0.0.0";
            Reply(s, NetMsgId.GmUpdateStatusResponse, new GmUpdateStatusResponse
            {
                Version = version,
                Built = System.IO.File.GetLastWriteTimeUtc(asm.Location).ToString("u"),
                Channel = "local",
                PendingSql = Array.Empty<string>(),
                AppliedSql = Array.Empty<string>(),
                LatestVersion = version,
                UpdateAvailable = false,
                UpdateCheckError = "This local server does not check for updates.",
            });
        }

        private void HandleServerSettings(Session s, GmServerSettingsRequest r)
        {
            if (s.Role < GameMaster) { Reply(s, NetMsgId.GmServerSettingsResponse, new GmServerSettingsResponse { Denied = true, Error = Denied }); return; }
            var st = Settings;
            string error = null;
            if (r.Apply)
            {
                string name = (r.Name ?? "").Trim();
                if (name.Length == 0 || name.Length > 48) error = "Server names are 1 to 48 characters.";
                else if (r.MaxPlayers > 500) error = "Max players is at most 500.";
                else
                {
                    st.Name = name;
                    st.Tags = r.Tags ?? string.Empty;
                    st.Published = r.Published;
                    st.Register = r.Register;
                    st.PublicUrl = (r.PublicUrl ?? "").Trim();
                    st.GatesOpen = r.GatesOpen;
                    // A negative limit leaves the current one (0 means no limit).
                    if (r.MaxPlayers >= 0) st.MaxPlayers = r.MaxPlayers;
                }
            }
            // A listed server gets a join code from the rendezvous service (here, this process).
            if (error == null && (st.Published || st.Register))
            {
                if (string.IsNullOrEmpty(st.JoinCode) || r.Recheck) st.JoinCode = NewJoinCode();
                st.Registered = true;
            }
            else if (error == null)
            {
                st.Registered = false;
            }
            Reply(s, NetMsgId.GmServerSettingsResponse, new GmServerSettingsResponse
            {
                Error = error,
                Available = true,
                Name = st.Name,
                Tags = st.Tags,
                Published = st.Published,
                Register = st.Register,
                PublicUrl = st.PublicUrl,
                JoinCode = st.Registered ? st.JoinCode : string.Empty,
                Address = string.IsNullOrEmpty(st.PublicUrl) ? _gameUrl : st.PublicUrl,
                GatewayPort = _webPort,
                Registered = st.Registered,
                ConnectionDetail = st.Registered ? "Listed at the local rendezvous service" : "Not listed",
                GatesOpen = st.GatesOpen,
                Capacity = $"{_sessions.Count}/{(st.MaxPlayers > 0 ? st.MaxPlayers.ToString() : "∞")}",
                MaxPlayers = st.MaxPlayers,
                CanChooseLimit = true,
            });
        }

        private string NewJoinCode(Random rng = null)
        {
            const string alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
            var c = new char[6];
            for (int i = 0; i < c.Length; i++) c[i] = alphabet[(rng ?? _rng).Next(alphabet.Length)];
            return new string(c);
        }

        /// <summary>
        /// The servers this stand-in runs are listed at its rendezvous from the start: one code for the
        /// WebSocket address and one for the UDP way in (introduced by a punch). A GM can unlist them.
        /// </summary>
        public void ListAtStart()
        {
            lock (_gate)
            {
                var st = Settings;
                st.Published = st.Register = st.Registered = true;
                var rng = new Random();
                if (string.IsNullOrEmpty(st.JoinCode)) st.JoinCode = NewJoinCode(rng);
                if (string.IsNullOrEmpty(st.UdpJoinCode)) st.UdpJoinCode = NewJoinCode(rng);
            }
        }
    }
}
