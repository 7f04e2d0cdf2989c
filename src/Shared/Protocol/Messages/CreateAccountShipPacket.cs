/*
 * Defines the request and reply for creating a ship on an account. The reply carries the new ship
 * as an AccountShipSummary, the same type used in ship lists.
 */
using MessagePack;

namespace VelteDor.Shared.Protocol.Messages
{
    [MessagePackObject]
    public class CreateAccountShipRequestPacket
    {
        [Key(0)]
        public string RequestId { get; set; } = string.Empty;

        [Key(1)]
        public string ShipName { get; set; } = string.Empty;
    }

    [MessagePackObject]
    public class CreateAccountShipResponsePacket
    {
        [Key(0)]
        public string RequestId { get; set; } = string.Empty;

        [Key(1)]
        public bool Success { get; set; }

        [Key(2)]
        public string ErrorMessage { get; set; } = string.Empty;

        /// <summary>
        /// Initialized to a blank summary, so CreatedShip is not null on a new reply even when
        /// Success is false.
        /// </summary>
        [Key(3)]
        public AccountShipSummary CreatedShip { get; set; } = new AccountShipSummary();
    }
}
