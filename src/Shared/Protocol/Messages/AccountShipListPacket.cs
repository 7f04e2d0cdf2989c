/*
 * Defines the request and response for listing an account's ships, with each ship sent as an
 * AccountShipSummary. Key numbers fix each property's array position, so they must stay the same
 * on every peer.
 */
using System.Collections.Generic;
using MessagePack;

namespace VelteDor.Shared.Protocol.Messages
{
    [MessagePackObject]
    public class AccountShipSummary
    {
        [Key(0)]
        public int ShipSlotId { get; set; }

        [Key(1)]
        public string DisplayName { get; set; } = string.Empty;

        [Key(2)]
        public bool IsActive { get; set; }

        [Key(3)]
        public long ModuleEditReadyAtUtcTicks { get; set; }
    }

    [MessagePackObject]
    public class AccountShipListRequestPacket
    {
        [Key(0)]
        public string RequestId { get; set; } = string.Empty;
    }

    [MessagePackObject]
    public class AccountShipListResponsePacket
    {
        [Key(0)]
        public string RequestId { get; set; } = string.Empty;

        [Key(1)]
        public bool Success { get; set; }

        [Key(2)]
        public string ErrorMessage { get; set; } = string.Empty;

        /// <summary>
        /// Starts as an empty list, so a new response never has a null Ships even before any are
        /// added.
        /// </summary>
        [Key(3)]
        public List<AccountShipSummary> Ships { get; set; } = new List<AccountShipSummary>();

        [Key(4)]
        public int ActiveShipSlotId { get; set; }
    }
}
