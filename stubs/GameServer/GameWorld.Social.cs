// Stand-in for the game's servers: trading between players, feedback, the design feed, the
// console and spawn triggers.
using System;
using System.Collections.Generic;
using System.Linq;
using VelteDor.Shared.Gameplay;
using VelteDor.Shared.Items;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Stubs.GameServer
{
    public sealed partial class GameWorld
    {
        private const float TradeReach = 600f;
        private readonly Dictionary<Guid, (int from, int to, string provider)> _invites = new Dictionary<Guid, (int, int, string)>();
        private readonly Dictionary<Guid, TradeState> _trades = new Dictionary<Guid, TradeState>();
        private readonly List<BugReport> _reports = new List<BugReport>();
        private readonly List<DesignRecord> _designs = new List<DesignRecord>();
        private int _nextDesign = 1;

        private bool DispatchSocial(Session s, object msg)
        {
            switch (msg)
            {
                case TradeNearbyPlayersRequest r: HandleTradeNearby(s, r); return true;
                case TradeInviteRequest r: HandleTradeInvite(s, r); return true;
                case TradeInviteReply r: HandleTradeReply(s, r); return true;
                case TradeOfferUpdatePacket r: HandleTradeOffer(s, r); return true;
                case TradeLockTogglePacket r: HandleTradeLock(s, r); return true;
                case TradeConfirmPacket r: HandleTradeConfirm(s, r); return true;
                case TradeCancelPacket r: if (TradeOf(s, r.SessionId, out var t)) EndTrade(t, s, s.Name + " cancelled the trade."); return true;

                case FeedbackSubmitRequest r: HandleFeedbackSubmit(s, r); return true;
                case FeedbackListRequest _: HandleFeedbackList(s); return true;
                case FeedbackDetailRequest r: HandleFeedbackDetail(s, r); return true;
                case FeedbackMarkReadRequest r: HandleFeedbackMarkRead(s, r); return true;
                case FeedbackUnreadCountRequest _: s.Peer.Send(Wire.Encode(NetMsgId.FeedbackUnreadCountResponse, IsGm(s) ? new FeedbackUnreadCountResponse { UnreadCount = _reports.Count(x => !x.IsRead) } : new FeedbackUnreadCountResponse { Denied = true, Error = "Game Masters only." })); return true;

                case SubmitDesignRequestPacket r:
                {
                    var (ok, id, error) = SubmitDesign(AccountKey(s), s.Name, r.DnaString, r.Description, r.Privacy);
                    s.Peer.Send(Wire.Encode(NetMsgId.SubmitDesignResponse, new SubmitDesignResponsePacket { Success = ok, Error = error, DesignId = id }));
                    return true;
                }
                case GetDesignFeedRequestPacket r:
                {
                    var (entries, voted) = FeedPage(AccountKey(s), r.Offset, r.Limit <= 0 ? 20 : r.Limit, r.SortMode);
                    s.Peer.Send(Wire.Encode(NetMsgId.GetDesignFeedResponse, new GetDesignFeedResponsePacket { Entries = entries.Select(FeedEntry).ToList(), VotedPostIds = voted }));
                    return true;
                }
                case GetSavedDesignsRequestPacket _:
                    s.Peer.Send(Wire.Encode(NetMsgId.GetSavedDesignsResponse, new GetSavedDesignsResponsePacket { Entries = SavedDesigns(AccountKey(s)).Select(FeedEntry).ToList() }));
                    return true;
                case GetPlayerDesignsRequestPacket _:
                    s.Peer.Send(Wire.Encode(NetMsgId.GetPlayerDesignsResponse, new GetPlayerDesignsResponsePacket { Designs = MyDesigns(AccountKey(s)).Select(d => new PlayerDesignRecord { Id = d.Id, Name = d.Name, DnaString = d.Dna, Comment = d.Description, IsPublic = d.Published }).ToList() }));
                    return true;
                case SavePlayerDesignRequestPacket r:
                {
                    int savedId = r.Id;
                    string error;
                    if (r.Id <= 0)
                    {
                        var (ok, id, err) = SubmitDesign(AccountKey(s), s.Name, r.DnaString, r.Comment, r.IsPublic ? "public" : "private");
                        savedId = id;
                        error = ok ? null : err;
                        if (ok) UpdateDesign(AccountKey(s), id, r.Name, r.Comment, r.IsPublic);
                    }
                    else error = UpdateDesign(AccountKey(s), r.Id, r.Name, r.Comment, r.IsPublic, r.DnaString);
                    s.Peer.Send(Wire.Encode(NetMsgId.SavePlayerDesignResponse, new SavePlayerDesignResponsePacket { Success = error == null, SavedId = error == null ? savedId : 0, Error = error }));
                    return true;
                }
                case DeletePlayerDesignRequestPacket r:
                {
                    string error = DeleteDesign(AccountKey(s), r.Id);
                    s.Peer.Send(Wire.Encode(NetMsgId.DeletePlayerDesignResponse, new DeletePlayerDesignResponsePacket { Success = error == null, Error = error }));
                    return true;
                }
                case VoteDesignRequestPacket r:
                {
                    string error = VoteDesign(AccountKey(s), r.PostId, r.VoteValue, out int score);
                    s.Peer.Send(Wire.Encode(NetMsgId.VoteDesignResponse, new VoteDesignResponsePacket { Success = error == null, NewScore = score, Error = error }));
                    return true;
                }
                case SaveFeedDesignRequestPacket r:
                {
                    string error = SaveFeedDesign(AccountKey(s), r.PostId);
                    s.Peer.Send(Wire.Encode(NetMsgId.SaveFeedDesignResponse, new SaveFeedDesignResponsePacket { Success = error == null, Error = error }));
                    return true;
                }

                case ConsoleCommandPacket r: HandleConsole(s, r); return true;
                case SpawnTriggerCatalogGetRequest _: HandleTriggerCatalog(s); return true;
                case SpawnTriggerFiredRequest r: HandleTriggerFired(s, r); return true;
            }
            return false;
        }

        private bool IsGm(Session s) => s.Role >= (int)UserRole.GameMaster;

        /// <summary>Designs are kept per account; a guest's key is made from its profile.</summary>
        private static Guid AccountKey(Session s) => s.Account?.Id ?? new Guid(System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(s.Profile.Key)));

        // ───────────────────────── trading ─────────────────────────

        private bool Near(Session a, Session b) => Dist(a.Position, b.Position) <= TradeReach;

        private void HandleTradeNearby(Session s, TradeNearbyPlayersRequest r)
        {
            var list = _sessions.Values.Where(o => o != s && !o.Dead && Near(s, o)).Select(o => new TradePlayerDto { PlayerId = o.PlayerId, PlayerName = o.Name }).ToList();
            s.Peer.Send(Wire.Encode(NetMsgId.TradeNearbyPlayersResponse, new TradeNearbyPlayersResponse { Players = list, Error = null }));
        }

        private void DenyInvite(Session s, string target, string message)
        {
            s.Peer.Send(Wire.Encode(NetMsgId.TradeInviteDeniedNotify, new TradeInviteDeniedNotify { TargetPlayerName = target ?? string.Empty, Message = message }));
        }

        private void HandleTradeInvite(Session s, TradeInviteRequest r)
        {
            if (!_sessions.TryGetValue(r.TargetPlayerId, out var t) || t == s) { DenyInvite(s, string.Empty, "That pilot is not here."); return; }
            if (!Near(s, t)) { DenyInvite(s, t.Name, t.Name + " is too far away."); return; }
            if (t.Trade != null || s.Trade != null) { DenyInvite(s, t.Name, (t.Trade != null ? t.Name + " is" : "You are") + " already trading."); return; }
            var id = r.RequestId == Guid.Empty ? Guid.NewGuid() : r.RequestId;
            _invites[id] = (s.PlayerId, t.PlayerId, r.ServiceProviderId ?? string.Empty);
            t.Peer.Send(Wire.Encode(NetMsgId.TradeInviteNotify, new TradeInviteNotify { InviteId = id, FromPlayerId = s.PlayerId, FromPlayerName = s.Name, ServiceProviderId = r.ServiceProviderId ?? string.Empty }));
        }

        private void HandleTradeReply(Session s, TradeInviteReply r)
        {
            if (!_invites.TryGetValue(r.InviteId, out var inv) || inv.to != s.PlayerId) return;
            _invites.Remove(r.InviteId);
            if (!_sessions.TryGetValue(inv.from, out var from)) return;
            if (!r.Accept) { DenyInvite(from, s.Name, s.Name + " declined the trade."); return; }
            if (from.Trade != null || s.Trade != null) { DenyInvite(from, s.Name, "One of you is already trading."); return; }
            var t = new TradeState { SessionId = Guid.NewGuid().ToString(), A = from, B = s };
            t.Offers[from.PlayerId] = new List<TradeLine>();
            t.Offers[s.PlayerId] = new List<TradeLine>();
            from.Trade = s.Trade = t;
            _trades[Guid.Parse(t.SessionId)] = t;
            SendTrade(t);
        }

        private bool TradeOf(Session s, Guid id, out TradeState t)
        {
            return _trades.TryGetValue(id, out t) && (t.A == s || t.B == s);
        }

        private TradeSessionStatePacket TradeView(TradeState t, Session me, bool active, string reason)
        {
            var other = t.Other(me);
            List<TradeOfferItemDto> Dto(Session who) => t.Offers[who.PlayerId].Select(l => new TradeOfferItemDto { StackId = l.InstanceId, DefinitionId = l.DefinitionId, Quantity = l.Units, MetaTag = who.Profile.Items.FirstOrDefault(i => i.InstanceId == l.InstanceId)?.MetaTag ?? string.Empty }).ToList();
            return new TradeSessionStatePacket
            {
                SessionId = Guid.Parse(t.SessionId),
                PartnerPlayerId = other.PlayerId,
                PartnerPlayerName = other.Name,
                SelfOffer = Dto(me),
                PartnerOffer = Dto(other),
                SelfLocked = t.Locked.Contains(me.PlayerId),
                PartnerLocked = t.Locked.Contains(other.PlayerId),
                SelfConfirmed = t.Confirmed.Contains(me.PlayerId),
                PartnerConfirmed = t.Confirmed.Contains(other.PlayerId),
                Active = active,
                EndReason = reason,
            };
        }

        private void SendTrade(TradeState t, bool active = true, string reason = null)
        {
            foreach (var who in new[] { t.A, t.B })
                who.Peer.Send(Wire.Encode(NetMsgId.TradeSessionState, TradeView(t, who, active, reason)));
        }

        private void EndTrade(TradeState t, Session by, string reason)
        {
            _trades.Remove(Guid.Parse(t.SessionId));
            t.A.Trade = null;
            t.B.Trade = null;
            SendTrade(t, false, reason);
        }

        private void HandleTradeOffer(Session s, TradeOfferUpdatePacket r)
        {
            if (!TradeOf(s, r.SessionId, out var t)) return;
            var mine = t.Offers[s.PlayerId];
            if (r.Add)
            {
                var stack = s.Profile.Items.FirstOrDefault(i => i.InstanceId == r.StackId);
                if (stack != null && mine.All(l => l.InstanceId != r.StackId))
                    mine.Add(new TradeLine { InstanceId = stack.InstanceId, DefinitionId = stack.DefinitionId, Units = stack.Quantity });
            }
            else mine.RemoveAll(l => l.InstanceId == r.StackId);
            // Any change to an offer unlocks both sides.
            t.Locked.Clear();
            t.Confirmed.Clear();
            SendTrade(t);
        }

        private void HandleTradeLock(Session s, TradeLockTogglePacket r)
        {
            if (!TradeOf(s, r.SessionId, out var t)) return;
            if (r.Locked) t.Locked.Add(s.PlayerId);
            else { t.Locked.Remove(s.PlayerId); t.Confirmed.Clear(); }
            SendTrade(t);
        }

        private void HandleTradeConfirm(Session s, TradeConfirmPacket r)
        {
            if (!TradeOf(s, r.SessionId, out var t)) return;
            if (t.Locked.Count < 2) { SendTrade(t); return; }
            t.Confirmed.Add(s.PlayerId);
            if (t.Confirmed.Count < 2) { SendTrade(t); return; }

            // Both confirmed: every offered stack must still be there, whole, before anything moves.
            foreach (var who in new[] { t.A, t.B })
                foreach (var l in t.Offers[who.PlayerId])
                {
                    var it = who.Profile.Items.FirstOrDefault(i => i.InstanceId == l.InstanceId);
                    if (it == null || it.Quantity < l.Units) { EndTrade(t, s, "An offered item is no longer available."); return; }
                }
            foreach (var who in new[] { t.A, t.B })
            {
                var to = t.Other(who);
                foreach (var l in t.Offers[who.PlayerId])
                {
                    var it = who.Profile.Items.First(i => i.InstanceId == l.InstanceId);
                    it.Quantity -= l.Units;
                    if (it.Quantity == 0) who.Profile.Items.Remove(it);
                    AddItem(to.Profile, to.Profile.DefaultStorageId, l.DefinitionId, l.Units, it.MetaTag);
                }
            }
            Log.Info("Trade", $"{t.A.Name} and {t.B.Name} traded {t.Offers[t.A.PlayerId].Count} for {t.Offers[t.B.PlayerId].Count} stack(s)");
            EndTrade(t, s, "Trade complete.");
            SendInventory(t.A);
            SendInventory(t.B);
        }

        // ───────────────────────── feedback ─────────────────────────

        public BugReport AddReport(Account acc, string topic, string message, string log, string serverUrl, string clientVersion, string platform)
        {
            lock (_gate)
            {
                var r = new BugReport { Id = _reports.Count + 1, AccountId = acc?.Id ?? Guid.Empty, Username = acc?.Username ?? string.Empty, Topic = topic ?? string.Empty, Message = message ?? string.Empty, Log = log ?? string.Empty, ServerUrl = serverUrl ?? string.Empty, ClientVersion = clientVersion ?? string.Empty, Platform = platform ?? string.Empty, CreatedMs = Wire.NowMs() };
                _reports.Add(r);
                return r;
            }
        }

        public List<BugReport> Reports { get { lock (_gate) return _reports.ToList(); } }

        private void HandleFeedbackSubmit(Session s, FeedbackSubmitRequest r)
        {
            string error = string.IsNullOrWhiteSpace(r.Message) ? "Write a message first." : null;
            if (error == null) AddReport(s.Account, r.Topic, r.Message, string.Empty, _gameUrl, string.Empty, string.Empty);
            s.Peer.Send(Wire.Encode(NetMsgId.FeedbackSubmitResponse, new FeedbackSubmitResponse { Success = error == null, Error = error }));
        }

        private void HandleFeedbackList(Session s)
        {
            if (!IsGm(s)) { s.Peer.Send(Wire.Encode(NetMsgId.FeedbackListResponse, new FeedbackListResponse { Denied = true, Error = "Game Masters only." })); return; }
            s.Peer.Send(Wire.Encode(NetMsgId.FeedbackListResponse, new FeedbackListResponse { Items = _reports.OrderByDescending(x => x.CreatedMs).Select(x => new FeedbackSummaryDto { FeedbackId = x.Id, Topic = x.Topic, Username = x.Username, CreatedAtUnixMs = x.CreatedMs, IsRead = x.IsRead, HasLog = x.Log.Length > 0 }).ToList() }));
        }

        private void HandleFeedbackDetail(Session s, FeedbackDetailRequest r)
        {
            var x = _reports.FirstOrDefault(q => q.Id == r.FeedbackId);
            if (!IsGm(s)) { s.Peer.Send(Wire.Encode(NetMsgId.FeedbackDetailResponse, new FeedbackDetailResponse { FeedbackId = r.FeedbackId, Denied = true, Error = "Game Masters only." })); return; }
            if (x == null) { s.Peer.Send(Wire.Encode(NetMsgId.FeedbackDetailResponse, new FeedbackDetailResponse { FeedbackId = r.FeedbackId, Error = "That report no longer exists." })); return; }
            s.Peer.Send(Wire.Encode(NetMsgId.FeedbackDetailResponse, new FeedbackDetailResponse { FeedbackId = x.Id, Topic = x.Topic, Username = x.Username, Message = x.Message, CreatedAtUnixMs = x.CreatedMs, IsRead = x.IsRead, LogFileName = x.Log.Length > 0 ? $"report-{x.Id}.log" : string.Empty, ReportedFromServer = x.ServerUrl, ClientVersion = x.ClientVersion }));
        }

        private void HandleFeedbackMarkRead(Session s, FeedbackMarkReadRequest r)
        {
            if (!IsGm(s)) { s.Peer.Send(Wire.Encode(NetMsgId.FeedbackMarkReadResponse, new FeedbackMarkReadResponse { Denied = true, Error = "Game Masters only." })); return; }
            var x = _reports.FirstOrDefault(q => q.Id == r.FeedbackId);
            if (x != null) x.IsRead = r.IsRead;
            s.Peer.Send(Wire.Encode(NetMsgId.FeedbackMarkReadResponse, new FeedbackMarkReadResponse { Success = x != null, UnreadCount = _reports.Count(q => !q.IsRead), Error = x == null ? "That report no longer exists." : null }));
        }

        // ───────────────────────── design feed (shared with /api/fleet-feed) ─────────────────────────

        private DesignFeedEntry FeedEntry(DesignRecord d) => new DesignFeedEntry { Id = d.Id, AuthorName = d.OwnerName, DesignName = d.Name, DnaString = d.Dna, ModuleCount = ShipVisualDNA.DecodeModules(d.Dna ?? "").Count, WeeklyAwards = d.Votes };

        public (List<DesignRecord>, List<int>) FeedPage(Guid who, int offset, int limit, int sort)
        {
            lock (_gate)
            {
                var pub = _designs.Where(d => d.Published);
                pub = sort == 1 ? pub.OrderByDescending(d => d.Votes).ThenByDescending(d => d.CreatedMs) : pub.OrderByDescending(d => d.CreatedMs);
                var page = pub.Skip(Math.Max(0, offset)).Take(Math.Clamp(limit, 1, 100)).ToList();
                return (page, _designs.Where(d => d.Voters.Contains(who)).Select(d => d.Id).ToList());
            }
        }

        public (bool, int, string) SubmitDesign(Guid who, string ownerName, string dna, string description, string privacy)
        {
            lock (_gate)
            {
                if (string.IsNullOrEmpty(dna) || ShipVisualDNA.DecodeModules(dna).Count == 0) return (false, 0, "The design has no modules.");
                var d = new DesignRecord { Id = _nextDesign++, OwnerId = who, OwnerName = ownerName ?? string.Empty, Name = ShipVisualDNA.GetDisplayName(dna), Dna = dna, Description = description ?? string.Empty, Published = !string.Equals(privacy, "private", StringComparison.OrdinalIgnoreCase), CreatedMs = Wire.NowMs() };
                _designs.Add(d);
                return (true, d.Id, null);
            }
        }

        public List<DesignRecord> SavedDesigns(Guid who)
        {
            lock (_gate)
            {
                var p = _profiles.Values.FirstOrDefault(x => x.AccountId == who);
                var ids = p?.SavedDesignIds ?? new List<int>();
                return _designs.Where(d => ids.Contains(d.Id)).ToList();
            }
        }

        public List<DesignRecord> MyDesigns(Guid who)
        {
            lock (_gate) return _designs.Where(d => d.OwnerId == who).ToList();
        }

        public string UpdateDesign(Guid who, int id, string name, string comment, bool isPublic, string dna = null)
        {
            lock (_gate)
            {
                var d = _designs.FirstOrDefault(x => x.Id == id);
                if (d == null) return "That design was not found.";
                if (d.OwnerId != who) return "That design is not yours.";
                if (!string.IsNullOrWhiteSpace(name)) d.Name = name.Trim();
                d.Description = comment ?? string.Empty;
                d.Published = isPublic;
                if (!string.IsNullOrEmpty(dna)) d.Dna = dna;
                return null;
            }
        }

        public string DeleteDesign(Guid who, int id)
        {
            lock (_gate)
            {
                var d = _designs.FirstOrDefault(x => x.Id == id);
                if (d == null) return "That design was not found.";
                if (d.OwnerId != who) return "That design is not yours.";
                _designs.Remove(d);
                return null;
            }
        }

        public string VoteDesign(Guid who, int id, int value, out int score)
        {
            lock (_gate)
            {
                score = 0;
                var d = _designs.FirstOrDefault(x => x.Id == id && x.Published);
                if (d == null) return "That design was not found.";
                if (d.OwnerId == who) { score = d.Votes; return "You cannot vote for your own design."; }
                // One vote per account; a vote of zero or less takes it back.
                if (value > 0 && d.Voters.Add(who)) d.Votes++;
                else if (value <= 0 && d.Voters.Remove(who)) d.Votes--;
                score = d.Votes;
                return null;
            }
        }

        public string SaveFeedDesign(Guid who, int id)
        {
            lock (_gate)
            {
                if (!_designs.Any(x => x.Id == id && x.Published)) return "That design was not found.";
                var p = _profiles.Values.FirstOrDefault(x => x.AccountId == who);
                if (p == null) return "Join the game once before saving designs.";
                if (!p.SavedDesignIds.Contains(id)) p.SavedDesignIds.Add(id);
                return null;
            }
        }

        // ───────────────────────── console and spawn triggers ─────────────────────────

        private void HandleConsole(Session s, ConsoleCommandPacket r)
        {
            string[] a = (r.Command ?? "").Trim().TrimStart('/').Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string cmd = a.Length > 0 ? a[0].ToLowerInvariant() : "";
            bool ok = true;
            string reply;
            switch (cmd)
            {
                case "help": reply = "Commands: help, whoami, players, pos, credits" + (IsGm(s) ? ", give <itemId> <units>, heal, tp <x> <y> <z>" : ""); break;
                case "whoami": reply = $"{s.Name} (player {s.PlayerId}, role {(UserRole)s.Role})"; break;
                case "players": reply = string.Join(", ", _sessions.Values.Select(o => $"{o.Name}#{o.PlayerId}")); break;
                case "pos": reply = $"{s.Position.X:F1} {s.Position.Y:F1} {s.Position.Z:F1}"; break;
                case "credits": reply = Credits(s.Profile) + " credits"; break;
                case "give" when IsGm(s) && a.Length >= 2 && int.TryParse(a[1], out int id) && _data.Item(id) != null:
                {
                    int units = a.Length >= 3 && int.TryParse(a[2], out int u) ? Math.Max(1, u) : 1;
                    AddItem(s.Profile, s.Profile.DefaultStorageId, id, units);
                    SendInventory(s);
                    reply = $"Gave {units} {_data.Item(id).Name}.";
                    break;
                }
                case "heal" when IsGm(s):
                    s.Stats.CurrentStructure = s.Stats.MaxStructure;
                    s.Stats.CurrentShield = s.Stats.MaxShield;
                    s.Energy = s.Stats.EnergyCapacity;
                    s.Heat = 0;
                    SendStats(s);
                    reply = "Ship restored.";
                    break;
                case "hurt" when IsGm(s) && a.Length >= 2 && float.TryParse(a[1], out float hurt):
                    reply = $"Took {Damage(null, s.PlayerId, hurt, out _):F0} damage.";
                    break;
                case "tp" when IsGm(s) && a.Length >= 4 && float.TryParse(a[1], out float x) && float.TryParse(a[2], out float y) && float.TryParse(a[3], out float z):
                    s.Position = new Vec3f(x, y, z);
                    s.Peer.Send(Wire.Encode(NetMsgId.SectorJumpAck, new SectorJumpAck { PlayerId = s.PlayerId, NewSectorId = _data.SectorId, NewSectorSeed = _data.SectorSeed, SpawnPosition = s.Position, SpawnRotation = s.Rotation, ServerTimeMsUtc = Wire.NowMs(), ServerTick = _tick }));
                    reply = $"Moved to {x} {y} {z}.";
                    break;
                default:
                    ok = false;
                    reply = cmd.Length == 0 ? "Type a command." : $"Unknown or not allowed: {cmd}";
                    break;
            }
            s.Peer.Send(Wire.Encode(NetMsgId.ConsoleResponse, new ConsoleResponsePacket { Success = ok, Message = reply }));
        }

        private static readonly (string id, string name, string desc)[] Triggers =
        {
            (SpawnTriggerIds.Shooting, "Shooting", "Spawns a hostile ship when a pilot opens fire."),
            (SpawnTriggerIds.CityPresence, "City presence", "Spawns raiders near a pilot's city."),
            (SpawnTriggerIds.EntityDeath, "Entity death", "Spawns a follow-up when an entity is destroyed."),
        };

        private void HandleTriggerCatalog(Session s)
        {
            s.Peer.Send(Wire.Encode(NetMsgId.SpawnTriggerCatalogGetResponse, s.Role >= (int)UserRole.Developer
                ? new SpawnTriggerCatalogGetResponse { Triggers = Triggers.Select(t => new SpawnTriggerCatalogEntryDto { TriggerId = t.id, DisplayName = t.name, Description = t.desc }).ToList() }
                : new SpawnTriggerCatalogGetResponse { Denied = true, Error = "Developers only." }));
        }

        private void HandleTriggerFired(Session s, SpawnTriggerFiredRequest r)
        {
            // A known trigger spawns the first NPC template near the reported position for one minute.
            string error = Triggers.Any(t => t.id == r.TriggerId) ? null : "Unknown trigger.";
            int spawned = 0;
            long until = 0;
            if (error == null)
            {
                var tpl = _templates.Values.FirstOrDefault();
                if (tpl == null) error = "No entity template to spawn.";
                else
                {
                    var e = SpawnFromTemplate(tpl, new Vec3f(r.PlayerPosition.X + 150, r.PlayerPosition.Y, r.PlayerPosition.Z + 150), 1f, 0f);
                    spawned = e.Id;
                    until = e.DespawnAtMs;
                }
            }
            s.Peer.Send(Wire.Encode(NetMsgId.SpawnTriggerFiredResponse, new SpawnTriggerFiredResponse { Success = error == null, TriggerId = r.TriggerId ?? string.Empty, Error = error, ActiveUntilUtcMs = until, SpawnedEntityId = spawned }));
        }
    }
}
