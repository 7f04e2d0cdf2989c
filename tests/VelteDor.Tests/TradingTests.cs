/*
 * Tests of two-player trading that drive the local client through its real windows with Game
 * helpers, while a Wingman partner sends protocol messages with Send and reads the server's
 * replies with Next. Each test enters the sector, creates a partner, then opens a session in one
 * of three ways: the radar's T button, the trading window's player list, or an invite from the
 * partner. It then offers, locks, confirms or cancels, and checks unit counts on both sides.
 * SessionId from the partner's first active state packet ties every later offer, lock and confirm
 * packet to that session. Dispose runs after each test and removes the trading window's canvas.
 */
using System;
using System.Linq;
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
        /// <summary>
        /// Item definition ids. The swap test expects starter stacks of 40 Stone and 25 IronOre on
        /// each side, so a full swap leaves the local pilot with 0 Stone and 50 IronOre and the
        /// partner with 80 Stone.
        /// </summary>
        private const int Stone = 18, IronOre = 19;

        /// <summary>The trading window keeps its canvas when closed; the run goes on without one, as before the test.</summary>
        public void Dispose()
        {
            // IsCreated guards this, so tests that never opened the window skip it.
            // DestroyImmediate removes the object at once instead of at the end of the frame.
            if (TradingUI.IsCreated) UnityEngine.Object.DestroyImmediate(TradingUI.Instance.gameObject);
        }

        /// <summary>
        /// Resolved on each access, so after the client rejoins in the disconnect test it reads the
        /// new local ship.
        /// </summary>
        private static Transform Ship => PlayerTracker.Instance.LocalPlayer.transform;

        /// <summary>
        /// The null-conditional turns a button that is not active in the scene into false, so a
        /// missing button counts as not interactable.
        /// </summary>
        private static bool Interactable(string name) => Game.Active(name)?.GetComponent<Button>().interactable == true;

        /// <summary>The partner invites the local pilot, who accepts in the invite popup.</summary>
        private static TradeSessionStatePacket AcceptInviteFrom(Wingman partner)
        {
            // A fresh RequestId per call keeps repeated invites in one run distinct.
            partner.Send(NetMsgId.TradeInviteRequest, new TradeInviteRequest { TargetPlayerId = NetClient.Instance.PlayerId, RequestId = Guid.NewGuid() });
            Assert.True(Game.WaitFor(() => Game.Shows(partner.Name + " wants to trade with you.")), "the invite did not show");
            Game.Do("click AcceptBtn");
            Assert.True(Game.WaitFor(() => Game.Active("TradeSessionPanel") != null && TradeSessionUI.IsTradeSessionActive), "the session did not open");
            // The returned state's SessionId is what the tests put into their offer, lock and
            // confirm packets.
            return partner.Next<TradeSessionStatePacket>(s => s.Active);
        }

        /// <summary>
        /// The path is quoted because the scroll list names contain spaces.
        /// </summary>
        private static void OfferOwn(int definitionId) =>
            Game.Do("click \"Scroll_Your items/Viewport/Content/Item_" + definitionId + "/ActionBtn\"");

        private static void OpenTradingWindow(Wingman partner)
        {
            Assert.True(Game.WaitFor(() => !string.IsNullOrEmpty(InventoryManager.Instance.CurrentServiceProviderId)), "not at the station");
            TradingUI.Show();
            Assert.True(Game.WaitFor(() => Game.Active("TradingPanel") != null));
            // Clears any search text left over so the partner is not filtered out of the list.
            Game.Active("SearchInput").GetComponent<TMP_InputField>().text = string.Empty;
            Assert.True(Game.WaitFor(() => Game.Active("Player_" + partner.PlayerId) != null), "the partner is not listed");
        }

        [Fact]
        public void RadarT_InvitesTheNearbyPilot_TheirAcceptOpensTheSession_AndHoldsTheShip()
        {
            Game.EnterSector();
            using var partner = new Wingman();
            // X is pressed only when the radar is collapsed.
            if (!RadarUI.Instance.IsExpanded) Game.Do("key X");
            Transform contact = null;
            // The lambda assigns contact as it polls, so contact holds the remote ship once the
            // wait succeeds.
            Assert.True(Game.WaitFor(() => (contact = GameObject.Find("RemotePlayer_" + partner.PlayerId)?.transform) != null));
            string cell = null;
            // Finds among the first 20 grid cells the one whose distance label matches the real
            // distance within 3. For example, "12.5m" parses to 12.5 with invariant culture, and
            // against a distance of 11 the gap of 1.5 selects that cell.
            Assert.True(Game.WaitFor(() => (cell = Enumerable.Range(0, 20).Select(i => "Grid/Cell_" + i)
                .FirstOrDefault(c => Game.Text(c + "/Text") is string t && Math.Abs(float.Parse(t.TrimEnd('m'), System.Globalization.CultureInfo.InvariantCulture) - Vector3.Distance(Ship.position, contact.position)) < 3f)) != null));
            Game.Do("click " + cell);
            Assert.True(Game.WaitFor(() => Game.Text("RadarContactPanel/TitleBar/Title") == partner.Name && Interactable("TBtn")), "no T button for the pilot in reach");

            Game.Do("click TBtn");
            // The partner must receive the forwarded invite naming the local pilot as sender
            // before it replies.
            var invite = partner.Next<TradeInviteNotify>();
            Assert.Equal(NetClient.Instance.PlayerId, invite.FromPlayerId);
            partner.Send(NetMsgId.TradeInviteReply, new TradeInviteReply { InviteId = invite.InviteId, Accept = true });

            Assert.True(Game.WaitFor(() => TradeSessionUI.IsTradeSessionActive && Game.Shows("Trade with " + partner.Name)), "the session did not open");
            Assert.Equal(NetClient.Instance.PlayerId, partner.Next<TradeSessionStatePacket>(s => s.Active).PartnerPlayerId);
            // Confirm stays off until both sides have locked.
            Assert.False(Interactable("ConfirmBtn"));

            Vector3 before = Ship.position;
            Game.Do("hold W 1");
            // One second of thrust must move the ship less than 0.01 while the session is open.
            Assert.True(Vector3.Distance(before, Ship.position) < 0.01f, "the ship moved during the trade");
            Game.Do("click CancelBtn");
            Assert.False(TradeSessionUI.IsTradeSessionActive);
            Game.Do("hold W 3");
            // After Cancel, three seconds of thrust must move it more than 1.
            Assert.True(Vector3.Distance(before, Ship.position) > 1f, "the ship stayed held after the trade");
            // Flying past TradeProximityMeters must turn the T button off again.
            Assert.True(Game.WaitFor(() => Vector3.Distance(Ship.position, contact.position) > RadarUI.TradeProximityMeters && !Interactable("TBtn")),
                "the T button stayed on out of reach");
        }

        [Fact]
        public void InviteeAccepts_OffersLockedAndConfirmed_SwapTheStacks()
        {
            Game.EnterSector();
            using var partner = new Wingman();
            Assert.True(Game.WaitFor(() => Game.Units(Stone) == 40 && Game.Units(IronOre) == 25), "not the starter stacks");
            // Read before the session opens. Its InstanceId is the StackId the partner offers.
            ItemInstance ore = partner.Inventory().Items.First(i => i.DefinitionId == IronOre);
            var state = AcceptInviteFrom(partner);

            OfferOwn(Stone);
            partner.Send(NetMsgId.TradeOfferUpdate, new TradeOfferUpdatePacket { SessionId = state.SessionId, StackId = ore.InstanceId, Add = true });
            Assert.True(Game.WaitFor(() => Game.Active("Scroll_Their offer/Viewport/Content/Item_" + IronOre) != null
                && Game.Active("Scroll_Your offer/Viewport/Content/Item_" + Stone) != null), "the offers did not show");

            Game.Do("click LockBtn");
            // The local lock alone must not enable Confirm.
            Assert.False(Interactable("ConfirmBtn"));
            partner.Send(NetMsgId.TradeLockToggle, new TradeLockTogglePacket { SessionId = state.SessionId, Locked = true });
            // Both locks enable Confirm. The status line separates the two sides with three
            // spaces.
            Assert.True(Game.WaitFor(() => Interactable("ConfirmBtn") && Game.Shows("You: locked   " + partner.Name + ": locked")));
            Game.Do("click ConfirmBtn");
            // The trade completes only after both sides confirm.
            partner.Send(NetMsgId.TradeConfirm, new TradeConfirmPacket { SessionId = state.SessionId, RequestId = Guid.NewGuid() });

            Assert.True(Game.WaitFor(() => Game.Shows("Trade complete.") && !TradeSessionUI.IsTradeSessionActive));
            Assert.True(Game.WaitFor(() => Game.Units(Stone) == 0 && Game.Units(IronOre) == 50), "the stacks did not move");
            var after = partner.Inventory().Items;
            Assert.Equal(80, after.Where(i => i.DefinitionId == Stone).Sum(i => i.Quantity));
            Assert.DoesNotContain(after, i => i.DefinitionId == IronOre);
        }

        [Fact]
        public void TradingWindow_ListsAndFilters_TradeInvites_CancelEndsItWithNothingMoved()
        {
            Game.EnterSector();
            using var partner = new Wingman();
            OpenTradingWindow(partner);
            // A fragment of the name from its third character, upper-cased, must still list the
            // partner, so the search matches inside names regardless of case.
            Game.Do("type SearchInput " + partner.Name.Substring(2).ToUpperInvariant());
            Assert.NotNull(Game.Active("Player_" + partner.PlayerId));
            Game.Do("type SearchInput zz");
            Assert.True(Game.WaitFor(() => Game.Active("Player_" + partner.PlayerId) == null), "the search did not filter");
            // Set directly rather than typed, so the next check sees the unfiltered list.
            Game.Active("SearchInput").GetComponent<TMP_InputField>().text = string.Empty;
            // A pilot who connects after the window opened must appear within 4 seconds. Disposing
            // it at the end of the block leaves only the partner.
            using (var late = new Wingman())
                Assert.True(Game.WaitFor(() => Game.Active("Player_" + late.PlayerId) != null, 4f), "the list was not refreshed");

            Game.Do("click Player_" + partner.PlayerId + "/TradeBtn");
            var invite = partner.Next<TradeInviteNotify>();
            partner.Send(NetMsgId.TradeInviteReply, new TradeInviteReply { InviteId = invite.InviteId, Accept = true });
            Assert.True(Game.WaitFor(() => TradeSessionUI.IsTradeSessionActive), "the session did not open");
            OfferOwn(Stone);
            // Waits until the partner sees the one offered stack, so the cancel happens with an
            // item on the table.
            partner.Next<TradeSessionStatePacket>(s => s.PartnerOffer.Count == 1);

            Game.Do("click CancelBtn");
            var ended = partner.Next<TradeSessionStatePacket>(s => !s.Active);
            Assert.EndsWith(" cancelled the trade.", ended.EndReason);
            Assert.False(TradeSessionUI.IsTradeSessionActive);
            Assert.Null(Game.Active("TradeSessionPanel"));
            // The half-second wait gives any late inventory change time to arrive before both
            // Stone counts are checked at 40.
            Game.Do("wait 0.5");
            Assert.Equal(40, Game.Units(Stone));
            Assert.Equal(40, partner.Inventory().Items.Where(i => i.DefinitionId == Stone).Sum(i => i.Quantity));
        }

        [Fact]
        public void TradingWindow_DenialClearsThePendingInvite_AndShowsItsMessage()
        {
            Game.EnterSector();
            using var partner = new Wingman();
            OpenTradingWindow(partner);
            string button = "Player_" + partner.PlayerId + "/TradeBtn";
            Game.Do("click " + button);
            // Right after the click the button is disabled and labelled Sent while the invite is
            // pending.
            Assert.False(Interactable(button));
            Assert.Equal("Sent", Game.Text(button + "/Label"));

            partner.Send(NetMsgId.TradeInviteReply, new TradeInviteReply { InviteId = partner.Next<TradeInviteNotify>().InviteId, Accept = false });
            Assert.True(Game.WaitFor(() => Game.Shows(partner.Name + " declined the trade.")), "the denial did not show");
            // The denial re-enables the button and restores its Trade label.
            Assert.True(Interactable(button));
            Assert.Equal("Trade", Game.Text(button + "/Label"));
        }

        [Fact]
        public void EditingAnOffer_UnlocksBothSides()
        {
            Game.EnterSector();
            using var partner = new Wingman();
            var state = AcceptInviteFrom(partner);
            Game.Do("click LockBtn");
            partner.Send(NetMsgId.TradeLockToggle, new TradeLockTogglePacket { SessionId = state.SessionId, Locked = true });
            Assert.True(Game.WaitFor(() => Interactable("ConfirmBtn")));

            ItemInstance stack = partner.Inventory().Items.First(i => i.DefinitionId == Stone);
            // An offer change after both sides locked must reset both to choosing, turn Confirm
            // off and relabel the lock button.
            partner.Send(NetMsgId.TradeOfferUpdate, new TradeOfferUpdatePacket { SessionId = state.SessionId, StackId = stack.InstanceId, Add = true });
            Assert.True(Game.WaitFor(() => Game.Shows("You: choosing   " + partner.Name + ": choosing") && !Interactable("ConfirmBtn")), "the locks held after an offer change");
            Assert.Equal("Lock", Game.Text("LockBtn/Label"));
            Game.Do("click CancelBtn");
        }

        [Fact]
        public void Disconnect_EndsTheSession_ThePartnerLeavingOrTheLinkDropping()
        {
            Game.EnterSector();
            // Leaving the block disposes the leaver, and the session must then end with the left
            // message.
            using (var leaver = new Wingman())
            {
                AcceptInviteFrom(leaver);
            }
            Assert.True(Game.WaitFor(() => !TradeSessionUI.IsTradeSessionActive && Game.Shows("The other player left.")), "the session outlived the partner");
            Assert.Null(Game.Active("TradeSessionPanel"));

            // A link that goes silent is dropped by NetClient, which ends the session itself (no word from the server).
            using var partner = new Wingman();
            AcceptInviteFrom(partner);
            try
            {
                // The finally block clears Silent again, so later steps and tests get a responding
                // server.
                Game.Server.World.Silent = true;
                Assert.True(Game.WaitFor(() => NetClient.Instance.State != NetClient.ConnectionState.Connected, 15f), "the silent link was kept");
                Assert.False(TradeSessionUI.IsTradeSessionActive);
                Assert.Null(Game.Active("TradeSessionPanel"));
            }
            finally
            {
                Game.Server.World.Silent = false;
            }
            // Instance is read with ?. because it may be absent while the client reconnects.
            Assert.True(Game.WaitFor(() => NetClient.Instance?.State == NetClient.ConnectionState.Connected && PlayerTracker.Instance.LocalPlayer != null, 15f), "not rejoined");
            // The partner's side gets an inactive state with the same left reason.
            Assert.Equal("The other player left.", partner.Next<TradeSessionStatePacket>(s => !s.Active).EndReason);
        }
    }
}
