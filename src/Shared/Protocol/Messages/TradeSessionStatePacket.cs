/*
 * Full state of one trade session: both offers plus the lock and confirm flags in Self/Partner
 * pairs, and the partner's id and name. Active defaults to true, and EndReason is null unless set.
 */
using System;
using System.Collections.Generic;
using MessagePack;

namespace VelteDor.Shared.Protocol.Messages
{
    [MessagePackObject]
    public class TradeSessionStatePacket
    {
        /// <summary>
        /// MessagePack matches members by these integer keys, so renumbering them breaks the peer
        /// on the other end.
        /// </summary>
        [Key(0)]
        public Guid SessionId { get; set; }

        [Key(1)]
        public int PartnerPlayerId { get; set; }

        [Key(2)]
        public string PartnerPlayerName { get; set; } = string.Empty;

        [Key(3)]
        public List<TradeOfferItemDto> SelfOffer { get; set; } = new List<TradeOfferItemDto>();

        [Key(4)]
        public List<TradeOfferItemDto> PartnerOffer { get; set; } = new List<TradeOfferItemDto>();

        [Key(5)]
        public bool SelfLocked { get; set; }

        [Key(6)]
        public bool PartnerLocked { get; set; }

        [Key(7)]
        public bool SelfConfirmed { get; set; }

        [Key(8)]
        public bool PartnerConfirmed { get; set; }

        [Key(9)]
        public bool Active { get; set; } = true;

        [Key(10)]
        public string EndReason { get; set; }
    }
}
