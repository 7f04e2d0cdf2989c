/*
 * Wire message giving an entity's DNA string, display name and a timestamp.
 */
using MessagePack;

namespace VelteDor.Shared.Protocol.Messages
{
    [MessagePackObject]
    public class UpdateShipVisualsPacket
    {
        [Key(0)]
        public int EntityId { get; set; }

        [Key(1)]
        public string DnaString { get; set; } = string.Empty;

        /// <summary>
        /// A public field rather than a property, but still serialized under its key.
        /// </summary>
        [Key(2)]
        public long Timestamp;

        [Key(3)]
        public string PlayerDisplayName { get; set; } = string.Empty;
    }
}
