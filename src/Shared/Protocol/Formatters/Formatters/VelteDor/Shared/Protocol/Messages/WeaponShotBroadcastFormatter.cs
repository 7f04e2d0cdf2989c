/*
 * Converts WeaponShotBroadcast to and from a six-element MessagePack array: AttackerPlayerId,
 * TargetEntityId, AmmoDefinitionId, Origin, Origins and TargetPosition, in that order. The three
 * ids are written as plain integers. The single Origin, the Origins array and TargetPosition use
 * Vec3f and Vec3f[] formatters taken from the options' resolver. Serialize and Deserialize share
 * the index order, and a null message round-trips as nil.
 */
#nullable disable

using MessagePack;
using MessagePack.Formatters;
using System.Buffers;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages
{
    public sealed class WeaponShotBroadcastFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::VelteDor.Shared.Protocol.Messages.WeaponShotBroadcast>
    {

        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::VelteDor.Shared.Protocol.Messages.WeaponShotBroadcast value, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            global::MessagePack.IFormatterResolver formatterResolver = options.Resolver;
            writer.WriteArrayHeader(6);
            writer.Write(value.AttackerPlayerId);
            writer.Write(value.TargetEntityId);
            writer.Write(value.AmmoDefinitionId);
            global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::VelteDor.Shared.Protocol.Vec3f>(formatterResolver).Serialize(ref writer, value.Origin, options);
            // Origin at index 3 and Origins at index 4 are separate slots. The Vec3f[] counts as
            // one element of the outer six however many points it holds, so TargetPosition stays
            // at index 5.
            global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::VelteDor.Shared.Protocol.Vec3f[]>(formatterResolver).Serialize(ref writer, value.Origins, options);
            global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::VelteDor.Shared.Protocol.Vec3f>(formatterResolver).Serialize(ref writer, value.TargetPosition, options);
        }

        public global::VelteDor.Shared.Protocol.Messages.WeaponShotBroadcast Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            // Raises the nesting depth before any nested Vec3f is read, so the options' depth
            // limit applies. The depth is lowered again before return.
            options.Security.DepthStep(ref reader);
            global::MessagePack.IFormatterResolver formatterResolver = options.Resolver;
            int arrayHeader = reader.ReadArrayHeader();
            global::VelteDor.Shared.Protocol.Messages.WeaponShotBroadcast value = new global::VelteDor.Shared.Protocol.Messages.WeaponShotBroadcast();

            for (int i = 0; i < arrayHeader; i++)
            {
                switch (i)
                {
                    case 0:
                        // ReadInt32 throws if the stored integer does not fit in Int32, and the
                        // same holds for all three ids.
                        value.AttackerPlayerId = reader.ReadInt32();
                        continue;
                    case 1:
                        value.TargetEntityId = reader.ReadInt32();
                        continue;
                    case 2:
                        value.AmmoDefinitionId = reader.ReadInt32();
                        continue;
                    case 3:
                        value.Origin = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::VelteDor.Shared.Protocol.Vec3f>(formatterResolver).Deserialize(ref reader, options);
                        continue;
                    case 4:
                        value.Origins = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::VelteDor.Shared.Protocol.Vec3f[]>(formatterResolver).Deserialize(ref reader, options);
                        continue;
                    case 5:
                        value.TargetPosition = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::VelteDor.Shared.Protocol.Vec3f>(formatterResolver).Deserialize(ref reader, options);
                        continue;
                    // Extra elements after index 5 are skipped. A shorter array leaves the later
                    // fields as constructed; for example, a four-element array sets neither
                    // Origins nor TargetPosition.
                    default:
                        reader.Skip();
                        continue;
                }
            }

            int num = reader.Depth;
            reader.Depth = num - 1;
            return value;
        }
    }
}
