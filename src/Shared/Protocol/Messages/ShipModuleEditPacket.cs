using MessagePack;
using System.Collections.Generic;

namespace VelteDor.Shared.Protocol.Messages
{
    /// <summary>
    /// Client → Server: apply inventory / vessel / craft edits to the active ship and set an install timer.
    /// </summary>
    [MessagePackObject]
    public class ApplyShipModuleEditRequestPacket
    {
        [Key(0)]
        public string RequestId { get; set; } = string.Empty;

        [Key(1)]
        public int ShipSlotId { get; set; }

        /// <summary>Complete build DNA (including optional APPEARANCE segment) after the edit is applied locally.</summary>
        [Key(2)]
        public string FinalShipDna { get; set; } = string.Empty;

        /// <summary>
        /// Keys 3 to 5 are read as parallel lists, so entry n in each must describe the same stock
        /// item and the three lists must have equal length.
        /// </summary>
        [Key(3)]
        public List<int> StockDefinitionIds { get; set; } = new List<int>();

        [Key(4)]
        public List<int> StockQuantities { get; set; } = new List<int>();

        [Key(5)]
        public List<string> StockStorageIds { get; set; } = new List<string>();

        /// <summary>Vessel store stack definition ids (one entry per stack consumed; repeats for multi-quantity).</summary>
        [Key(6)]
        public List<int> StoreDefinitionIds { get; set; } = new List<int>();

        /// <summary>Parallel to <see cref="StoreDefinitionIds"/>: quantities per store stack.</summary>
        [Key(7)]
        public List<int> StoreQuantities { get; set; } = new List<int>();

        /// <summary>Crafted module definition ids (material inputs consumed server-side when validating).</summary>
        [Key(8)]
        public List<int> CraftDefinitionIds { get; set; } = new List<int>();

        /// <summary>Selected hangar utility city anchor id (<c>HangarService</c> name); empty = not a hangar dock.</summary>
        [Key(9)]
        public string ServiceProviderId { get; set; } = string.Empty;
    }

    [MessagePackObject]
    public class ApplyShipModuleEditResponsePacket
    {
        [Key(0)]
        public string RequestId { get; set; } = string.Empty;

        [Key(1)]
        public bool Success { get; set; }

        [Key(2)]
        public string ErrorMessage { get; set; } = string.Empty;

        /// <summary>
        /// In UTC ticks, the same unit as ModuleEditReadyAtUtcTicks on ship summaries.
        /// </summary>
        [Key(3)]
        public long ReadyAtUtcTicks { get; set; }

        /// <summary>Credits debited for stock/store changes (material-driven timer line). Manufacturing uses a separate build cost, not summed here.</summary>
        [Key(4)]
        public int TotalCreditCost { get; set; }
    }
}
