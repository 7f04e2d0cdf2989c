/*
 * Converts ThermalState values to and from one MessagePack integer by casting through byte, so the
 * enum's numeric value must lie in 0–255. The read casts the number back without checking that it
 * names a declared member.
 */
#pragma warning disable 219
#pragma warning disable 162
using MessagePack;
using MessagePack.Formatters;

namespace VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Gameplay
{
    public sealed class ThermalStateFormatter : IMessagePackFormatter<global::VelteDor.Shared.Gameplay.ThermalState>
    {

        public void Serialize(ref MessagePackWriter writer, global::VelteDor.Shared.Gameplay.ThermalState value, MessagePackSerializerOptions options)
        {
            writer.Write((byte)value);
        }

        public global::VelteDor.Shared.Gameplay.ThermalState Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            return (global::VelteDor.Shared.Gameplay.ThermalState)reader.ReadByte();
        }
    }
}
