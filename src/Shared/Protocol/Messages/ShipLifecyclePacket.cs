/*
 * Defines request and response pairs for switching an account's active ship and for recycling one,
 * with each message carrying a RequestId. Both responses report ActiveShipSlotId, so either
 * operation returns the slot that is active afterwards.
 */
using MessagePack;

namespace VelteDor.Shared.Protocol.Messages
{
    [MessagePackObject]
    public class SwitchActiveShipRequestPacket
    {
        [Key(0)]
        public string RequestId { get; set; } = string.Empty;

        [Key(1)]
        public int ShipSlotId { get; set; }

        /// <summary>
        /// The switch request carries the visual DNA of the ship being left, and the response
        /// carries ShipVisualDna; both are strings defaulting to empty.
        /// </summary>
        [Key(2)]
        public string DepartingShipVisualDna { get; set; } = string.Empty;
    }

    [MessagePackObject]
    public class SwitchActiveShipResponsePacket
    {
        [Key(0)]
        public string RequestId { get; set; } = string.Empty;

        [Key(1)]
        public bool Success { get; set; }

        [Key(2)]
        public string ErrorMessage { get; set; } = string.Empty;

        [Key(3)]
        public int ActiveShipSlotId { get; set; }

        [Key(4)]
        public string ShipVisualDna { get; set; } = string.Empty;
    }

    [MessagePackObject]
    public class RecycleAccountShipRequestPacket
    {
        [Key(0)]
        public string RequestId { get; set; } = string.Empty;

        [Key(1)]
        public int ShipSlotId { get; set; }

        /// <summary>
        /// The recycle request names a ServiceProviderId alongside the slot, and it is empty by
        /// default.
        /// </summary>
        [Key(2)]
        public string ServiceProviderId { get; set; } = string.Empty;
    }

    [MessagePackObject]
    public class RecycleAccountShipResponsePacket
    {
        [Key(0)]
        public string RequestId { get; set; } = string.Empty;

        [Key(1)]
        public bool Success { get; set; }

        [Key(2)]
        public string ErrorMessage { get; set; } = string.Empty;

        [Key(3)]
        public int ActiveShipSlotId { get; set; }
    }
}
