using MessagePack;

namespace VelteDor.Shared.Protocol.Messages
{
    /// <summary>
    /// StackInstanceId comes before RequestId in key order, unlike most request packets, where
    /// RequestId is key 0.
    /// </summary>
    [MessagePackObject]
    public class SaveBlueprintRequestPacket
    {
        [Key(0)]
        public string StackInstanceId { get; set; } = string.Empty;

        [Key(1)]
        public string RequestId { get; set; } = string.Empty;

        [Key(2)]
        public string DnaString { get; set; } = string.Empty;
    }

    /// <summary>
    /// In this response RequestId sits at key 3 and Success at key 0, so a reader cannot assume a
    /// common layout across responses.
    /// </summary>
    [MessagePackObject]
    public class SaveBlueprintResponsePacket
    {
        [Key(0)]
        public bool Success { get; set; }

        [Key(1)]
        public string Error { get; set; } = string.Empty;

        /// <summary>
        /// BlueprintRegistryId is the value later passed to BlueprintDnaRequestPacket to fetch the
        /// saved DNA.
        /// </summary>
        [Key(2)]
        public int BlueprintRegistryId { get; set; }

        [Key(3)]
        public string RequestId { get; set; } = string.Empty;

        /// <summary>
        /// New manufacture stack created for the build; empty if the request failed.
        /// </summary>
        [Key(4)]
        public string NewStackInstanceId { get; set; } = string.Empty;
    }

    [MessagePackObject]
    public class BuildShipFromBlueprintRequestPacket
    {
        [Key(0)]
        public string StackInstanceId { get; set; } = string.Empty;

        [Key(1)]
        public string RequestId { get; set; } = string.Empty;

        /// <summary>
        /// Hangar utility anchor the player selected before committing to build.
        /// The server validates docking/service range before starting the timer.
        /// </summary>
        [Key(2)]
        public string ServiceProviderId { get; set; } = string.Empty;

        /// <summary>
        /// ShipName is the name requested for the new hull; the response sends back the resolved
        /// name.
        /// </summary>
        [Key(3)]
        public string ShipName { get; set; } = string.Empty;
    }

    [MessagePackObject]
    public class BuildShipFromBlueprintResponsePacket
    {
        [Key(0)]
        public bool Success { get; set; }

        [Key(1)]
        public string Error { get; set; } = string.Empty;

        [Key(2)]
        public string RequestId { get; set; } = string.Empty;

        /// <summary>
        /// In UTC ticks, matching the other ReadyAt fields.
        /// </summary>
        [Key(3)]
        public long ReadyAtUtcTicks { get; set; }

        /// <summary>
        /// Resolved hull name for the client timer HUD, empty on failure.
        /// </summary>
        [Key(4)]
        public string ShipName { get; set; } = string.Empty;
    }

    /// <summary>
    /// Has only the registry id, with no RequestId, so a client matches replies by
    /// BlueprintRegistryId.
    /// </summary>
    [MessagePackObject]
    public class BlueprintDnaRequestPacket
    {
        [Key(0)]
        public int BlueprintRegistryId { get; set; }
    }

    [MessagePackObject]
    public class BlueprintDnaResponsePacket
    {
        [Key(0)]
        public bool Success { get; set; }

        [Key(1)]
        public string Error { get; set; } = string.Empty;

        [Key(2)]
        public int BlueprintRegistryId { get; set; }

        [Key(3)]
        public string DnaString { get; set; } = string.Empty;
    }

    [MessagePackObject]
    public class GetManufactureSessionRequestPacket
    {
        [Key(0)]
        public string RequestId { get; set; } = string.Empty;
    }

    [MessagePackObject]
    public class GetManufactureSessionResponsePacket
    {
        [Key(0)]
        public bool Success { get; set; }

        [Key(1)]
        public string Error { get; set; } = string.Empty;

        [Key(2)]
        public string RequestId { get; set; } = string.Empty;

        /// <summary>
        /// ShipName and ReadyAtUtcTicks describe the current manufacture session, if there is one.
        /// </summary>
        [Key(3)]
        public string ShipName { get; set; } = string.Empty;

        [Key(4)]
        public long ReadyAtUtcTicks { get; set; }

        /// <summary>
        /// API string: None, MaterialSaveTags, Building, AwaitingPickup, Finished.
        /// </summary>
        [Key(5)]
        public string Phase { get; set; } = "None";

        /// <summary>
        /// Populated when building failed on the server (unsafe volume, start error); empty otherwise.
        /// </summary>
        [Key(6)]
        public string FailureMessage { get; set; } = string.Empty;
    }
}
