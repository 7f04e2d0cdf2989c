using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using VelteDor.Client.Gameplay;
using VelteDor.Client.Networking;
using VelteDor.Client.Services.Trading;
using VelteDor.Client.UI;
using VelteDor.Shared.Items;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;
using VelteDor.Stubs.GameServer;
using Xunit;

namespace VelteDor.Tests
{
    /// <summary>
    /// Trading between two players. The engine stand-in is one engine per process, so the local pilot is the
    /// client as the start runs it and the other pilot is a bare game socket speaking the wire messages through the
    /// project's own codec, as a second client does.
    /// </summary>
    public class TradingTests : IDisposable
    {
        private const int Stone = 18, IronOre = 19;

        /// <summary>The trading window keeps its canvas when closed; the run goes on without one, as before the test.</summary>
        public void Dispose()
        {
            if (TradingUI.IsCreated) UnityEngine.Object.DestroyImmediate(TradingUI.Instance.gameObject);
        }

        private static Transform Ship => PlayerTracker.Instance.LocalPlayer.transform;

        private static bool Interactable(string name) => Game.Active(name)?.GetComponent<Button>().interactable == true;

        private static int Units(int definitionId) =>
            InventoryManager.Instance.Items.Where(i => i.DefinitionId == definitionId).Sum(i => i.Quantity);

        /// <summary>The partner invites the local pilot, who accepts in the invite popup.</summary>
        private static TradeSessionStatePacket AcceptInviteFrom(Partner partner)
        {
            partner.Send(NetMsgId.TradeInviteRequest, new TradeInviteRequest { TargetPlayerId = NetClient.Instance.PlayerId, RequestId = Guid.NewGuid() });
            Assert.True(Game.WaitFor(() => Game.Shows(partner.Name + " wants to trade with you.")), "the invite did not show");
            Game.Do("click AcceptBtn");
            Assert.True(Game.WaitFor(() => Game.Active("TradeSessionPanel") != null && TradeSessionUI.IsTradeSessionActive), "the session did not open");
            return partner.Next<TradeSessionStatePacket>(s => s.Active);
        }

        private static void OfferOwn(int definitionId) =>
            Game.Do("click \"Scroll_Your items/Viewport/Content/Item_" + definitionId + "/ActionBtn\"");

        private static void OpenTradingWindow(Partner partner)
        {
            Assert.True(Game.WaitFor(() => !string.IsNullOrEmpty(InventoryManager.Instance.CurrentServiceProviderId)), "not at the station");
            TradingUI.Show();
            Assert.True(Game.WaitFor(() => Game.Active("TradingPanel") != null));
            Game.Active("SearchInput").GetComponent<TMP_InputField>().text = string.Empty;
            Assert.True(Game.WaitFor(() => Game.Active("Player_" + partner.PlayerId) != null), "the partner is not listed");
        }

        [Fact]
        public void RadarT_InvitesTheNearbyPilot_TheirAcceptOpensTheSession_AndHoldsTheShip()
        {
            Game.EnterSector();
            using var partner = new Partner();
            if (!RadarUI.Instance.IsExpanded) Game.Do("key X");
            Transform contact = null;
            Assert.True(Game.WaitFor(() => (contact = GameObject.Find("RemotePlayer_" + partner.PlayerId)?.transform) != null));
            string cell = null;
            Assert.True(Game.WaitFor(() => (cell = Enumerable.Range(0, 20).Select(i => "Grid/Cell_" + i)
                .FirstOrDefault(c => Game.Text(c + "/Text") is string t && Math.Abs(float.Parse(t.TrimEnd('m'), System.Globalization.CultureInfo.InvariantCulture) - Vector3.Distance(Ship.position, contact.position)) < 3f)) != null));
            Game.Do("click " + cell);
            Assert.True(Game.WaitFor(() => Game.Text("RadarContactPanel/TitleBar/Title") == partner.Name && Interactable("TBtn")), "no T button for the pilot in reach");

            Game.Do("click TBtn");
            var invite = partner.Next<TradeInviteNotify>();
            Assert.Equal(NetClient.Instance.PlayerId, invite.FromPlayerId);
            partner.Send(NetMsgId.TradeInviteReply, new TradeInviteReply { InviteId = invite.InviteId, Accept = true });

            Assert.True(Game.WaitFor(() => TradeSessionUI.IsTradeSessionActive && Game.Shows("Trade with " + partner.Name)), "the session did not open");
            Assert.Equal(NetClient.Instance.PlayerId, partner.Next<TradeSessionStatePacket>(s => s.Active).PartnerPlayerId);
            Assert.False(Interactable("ConfirmBtn"));

            Vector3 before = Ship.position;
            Game.Do("hold W 1");
            Assert.True(Vector3.Distance(before, Ship.position) < 0.01f, "the ship moved during the trade");
            Game.Do("click CancelBtn");
            Assert.False(TradeSessionUI.IsTradeSessionActive);
            Game.Do("hold W 3");
            Assert.True(Vector3.Distance(before, Ship.position) > 1f, "the ship stayed held after the trade");
            Assert.True(Game.WaitFor(() => Vector3.Distance(Ship.position, contact.position) > RadarUI.TradeProximityMeters && !Interactable("TBtn")),
                "the T button stayed on out of reach");
        }

        [Fact]
        public void InviteeAccepts_OffersLockedAndConfirmed_SwapTheStacks()
        {
            Game.EnterSector();
            using var partner = new Partner();
            Assert.True(Game.WaitFor(() => Units(Stone) == 40 && Units(IronOre) == 25), "not the starter stacks");
            ItemInstance ore = partner.Inventory().Items.First(i => i.DefinitionId == IronOre);
            var state = AcceptInviteFrom(partner);

            OfferOwn(Stone);
            partner.Send(NetMsgId.TradeOfferUpdate, new TradeOfferUpdatePacket { SessionId = state.SessionId, StackId = ore.InstanceId, Add = true });
            Assert.True(Game.WaitFor(() => Game.Active("Scroll_Their offer/Viewport/Content/Item_" + IronOre) != null
                && Game.Active("Scroll_Your offer/Viewport/Content/Item_" + Stone) != null), "the offers did not show");

            Game.Do("click LockBtn");
            Assert.False(Interactable("ConfirmBtn"));
            partner.Send(NetMsgId.TradeLockToggle, new TradeLockTogglePacket { SessionId = state.SessionId, Locked = true });
            Assert.True(Game.WaitFor(() => Interactable("ConfirmBtn") && Game.Shows("You: locked   " + partner.Name + ": locked")));
            Game.Do("click ConfirmBtn");
            partner.Send(NetMsgId.TradeConfirm, new TradeConfirmPacket { SessionId = state.SessionId, RequestId = Guid.NewGuid() });

            Assert.True(Game.WaitFor(() => Game.Shows("Trade complete.") && !TradeSessionUI.IsTradeSessionActive));
            Assert.True(Game.WaitFor(() => Units(Stone) == 0 && Units(IronOre) == 50), "the stacks did not move");
            var after = partner.Inventory().Items;
            Assert.Equal(80, after.Where(i => i.DefinitionId == Stone).Sum(i => i.Quantity));
            Assert.DoesNotContain(after, i => i.DefinitionId == IronOre);
        }

        [Fact]
        public void TradingWindow_ListsAndFilters_TradeInvites_CancelEndsItWithNothingMoved()
        {
            Game.EnterSector();
            using var partner = new Partner();
            OpenTradingWindow(partner);
            Game.Do("type SearchInput " + partner.Name.Substring(2).ToUpperInvariant());
            Assert.NotNull(Game.Active("Player_" + partner.PlayerId));
            Game.Do("type SearchInput zz");
            Assert.True(Game.WaitFor(() => Game.Active("Player_" + partner.PlayerId) == null), "the search did not filter");
            Game.Active("SearchInput").GetComponent<TMP_InputField>().text = string.Empty;
            using (var late = new Partner())
                Assert.True(Game.WaitFor(() => Game.Active("Player_" + late.PlayerId) != null, 4f), "the list was not refreshed");

            Game.Do("click Player_" + partner.PlayerId + "/TradeBtn");
            var invite = partner.Next<TradeInviteNotify>();
            partner.Send(NetMsgId.TradeInviteReply, new TradeInviteReply { InviteId = invite.InviteId, Accept = true });
            Assert.True(Game.WaitFor(() => TradeSessionUI.IsTradeSessionActive), "the session did not open");
            OfferOwn(Stone);
            partner.Next<TradeSessionStatePacket>(s => s.PartnerOffer.Count == 1);

            Game.Do("click CancelBtn");
            var ended = partner.Next<TradeSessionStatePacket>(s => !s.Active);
            Assert.EndsWith(" cancelled the trade.", ended.EndReason);
            Assert.False(TradeSessionUI.IsTradeSessionActive);
            Assert.Null(Game.Active("TradeSessionPanel"));
            Game.Do("wait 0.5");
            Assert.Equal(40, Units(Stone));
            Assert.Equal(40, partner.Inventory().Items.Where(i => i.DefinitionId == Stone).Sum(i => i.Quantity));
        }

        [Fact]
        public void TradingWindow_DenialClearsThePendingInvite_AndShowsItsMessage()
        {
            Game.EnterSector();
            using var partner = new Partner();
            OpenTradingWindow(partner);
            string button = "Player_" + partner.PlayerId + "/TradeBtn";
            Game.Do("click " + button);
            Assert.False(Interactable(button));
            Assert.Equal("Sent", Game.Text(button + "/Label"));

            partner.Send(NetMsgId.TradeInviteReply, new TradeInviteReply { InviteId = partner.Next<TradeInviteNotify>().InviteId, Accept = false });
            Assert.True(Game.WaitFor(() => Game.Shows(partner.Name + " declined the trade.")), "the denial did not show");
            Assert.True(Interactable(button));
            Assert.Equal("Trade", Game.Text(button + "/Label"));
        }

        [Fact]
        public void EditingAnOffer_UnlocksBothSides_ConfirmWantsBothLocks_ABusyPilotDeniesInvites()
        {
            Game.EnterSector();
            using var partner = new Partner();
            var state = AcceptInviteFrom(partner);
            Game.Do("click LockBtn");
            // A confirm before both locks changes nothing.
            partner.Send(NetMsgId.TradeConfirm, new TradeConfirmPacket { SessionId = state.SessionId, RequestId = Guid.NewGuid() });
            Assert.False(partner.Next<TradeSessionStatePacket>(s => s.PartnerLocked).SelfConfirmed);
            partner.Send(NetMsgId.TradeLockToggle, new TradeLockTogglePacket { SessionId = state.SessionId, Locked = true });
            Assert.True(Game.WaitFor(() => Interactable("ConfirmBtn")));

            ItemInstance stack = partner.Inventory().Items.First(i => i.DefinitionId == Stone);
            partner.Send(NetMsgId.TradeOfferUpdate, new TradeOfferUpdatePacket { SessionId = state.SessionId, StackId = stack.InstanceId, Add = true });
            Assert.True(Game.WaitFor(() => Game.Shows("You: choosing   " + partner.Name + ": choosing") && !Interactable("ConfirmBtn")), "the locks held after an offer change");
            Assert.Equal("Lock", Game.Text("LockBtn/Label"));

            using var third = new Partner();
            third.Send(NetMsgId.TradeInviteRequest, new TradeInviteRequest { TargetPlayerId = partner.PlayerId, RequestId = Guid.NewGuid() });
            Assert.Equal(partner.Name + " is already trading.", third.Next<TradeInviteDeniedNotify>().Message);
            Game.Do("click CancelBtn");
        }

        [Fact]
        public void Disconnect_EndsTheSession_ThePartnerLeavingOrTheLinkDropping()
        {
            Game.EnterSector();
            using (var leaver = new Partner())
            {
                AcceptInviteFrom(leaver);
            }
            Assert.True(Game.WaitFor(() => !TradeSessionUI.IsTradeSessionActive && Game.Shows("The other player left.")), "the session outlived the partner");
            Assert.Null(Game.Active("TradeSessionPanel"));

            // A link that goes silent is dropped by NetClient, which ends the session itself (no word from the server).
            using var partner = new Partner();
            AcceptInviteFrom(partner);
            try
            {
                Game.Server.World.Silent = true;
                Assert.True(Game.WaitFor(() => NetClient.Instance.State != NetClient.ConnectionState.Connected, 15f), "the silent link was kept");
                Assert.False(TradeSessionUI.IsTradeSessionActive);
                Assert.Null(Game.Active("TradeSessionPanel"));
            }
            finally
            {
                Game.Server.World.Silent = false;
            }
            Assert.True(Game.WaitFor(() => NetClient.Instance?.State == NetClient.ConnectionState.Connected && PlayerTracker.Instance.LocalPlayer != null, 15f), "not rejoined");
            Assert.Equal("The other player left.", partner.Next<TradeSessionStatePacket>(s => !s.Active).EndReason);
        }

        /// <summary>A second pilot on a bare game socket (a guest with the starter items), reading and writing through the project's codec.</summary>
        private sealed class Partner : IDisposable
        {
            private readonly ClientWebSocket _socket = new ClientWebSocket();
            private readonly List<object> _received = new List<object>();

            public string Name { get; } = "tp" + Guid.NewGuid().ToString("N").Substring(0, 8);
            public int PlayerId { get; private set; }

            public Partner()
            {
                Assert.True(_socket.ConnectAsync(new Uri(Game.Server.GameUrl), CancellationToken.None).Wait(5000));
                Send(NetMsgId.ConnectHello, new ConnectHello { ProtocolVersion = 1, ClientId = Guid.NewGuid().ToString("N"), PlayerName = Name });
                Task.Run(Drain);
                PlayerId = Next<ConnectAccept>().PlayerId;
                Assert.True(Game.WaitFor(() => NetClient.Instance.LatestSnapshot?.Entities?.Any(e => e.EntityId == PlayerId) == true), Name + " is not in the world");
            }

            public void Send<T>(NetMsgId id, T body) =>
                Assert.True(_socket.SendAsync(Wire.Encode(id, body), WebSocketMessageType.Binary, true, CancellationToken.None).Wait(5000));

            /// <summary>Takes the first received message of the type that matches, stepping the engine while it waits.</summary>
            public T Next<T>(Func<T, bool> match = null) where T : class
            {
                T found = null;
                bool Take()
                {
                    if (found != null) return true;
                    lock (_received)
                    {
                        // The match and every earlier message of its type are taken.
                        int at = _received.FindIndex(m => m is T t && (match == null || match(t)));
                        if (at < 0) return false;
                        found = (T)_received[at];
                        foreach (object m in _received.Take(at + 1).Where(m => m is T).ToList()) _received.Remove(m);
                    }
                    return found != null;
                }
                Assert.True(Game.WaitFor(Take), Name + " got no " + typeof(T).Name);
                return found;
            }

            public InventoryPacket Inventory()
            {
                lock (_received) _received.RemoveAll(m => m is InventoryPacket);
                Send(NetMsgId.RequestInventory, new RequestInventoryPacket { RequestId = Guid.NewGuid() });
                return Next<InventoryPacket>();
            }

            private async Task Drain()
            {
                var buffer = new byte[1 << 20];
                try
                {
                    while (_socket.State == WebSocketState.Open)
                    {
                        int n = 0;
                        WebSocketReceiveResult r;
                        do { r = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer, n, buffer.Length - n), CancellationToken.None); n += r.Count; }
                        while (!r.EndOfMessage);
                        var packet = buffer.Take(n).ToArray();
                        if (!Wire.TryHeader(packet, out var id)) continue;
                        object message = id switch
                        {
                            NetMsgId.ConnectAccept => Wire.Body<ConnectAccept>(packet),
                            NetMsgId.Inventory => Wire.Body<InventoryPacket>(packet),
                            NetMsgId.TradeInviteNotify => Wire.Body<TradeInviteNotify>(packet),
                            NetMsgId.TradeInviteDeniedNotify => Wire.Body<TradeInviteDeniedNotify>(packet),
                            NetMsgId.TradeSessionState => Wire.Body<TradeSessionStatePacket>(packet),
                            _ => null
                        };
                        if (message != null) lock (_received) _received.Add(message);
                    }
                }
                catch (Exception) { }
            }

            public void Dispose()
            {
                try { _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None).Wait(2000); }
                catch (Exception) { }
                _socket.Dispose();
            }
        }
    }
}
