/*
 * Writes GmCheatFlags as its 32-bit integer value and rebuilds it with a plain cast. Any
 * combination of bits, including ones no member names, comes back exactly as sent, and nothing is
 * validated on read.
 */
#pragma warning disable 219
#pragma warning disable 162
using MessagePack;
using MessagePack.Formatters;

namespace VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol
{
    public sealed class GmCheatFlagsFormatter : IMessagePackFormatter<global::VelteDor.Shared.Protocol.GmCheatFlags>
    {

        public void Serialize(ref MessagePackWriter writer, global::VelteDor.Shared.Protocol.GmCheatFlags value, MessagePackSerializerOptions options)
        {
            writer.Write((int)value);
        }

        public global::VelteDor.Shared.Protocol.GmCheatFlags Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            return (global::VelteDor.Shared.Protocol.GmCheatFlags)reader.ReadInt32();
        }
    }
}
