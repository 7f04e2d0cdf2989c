/*
 * Encodes an UnderAttackNotify as a three-element MessagePack array of TargetPlayerId,
 * AttackerEntityId and AttackerName, and decodes it by index. The two ids are plain integers
 * written with the writer's native int calls. The name goes through the resolver's string
 * formatter. In both directions a nil token stands for a null message.
 */
using MessagePack;
using MessagePack.Formatters;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages
{
    public sealed class UnderAttackNotifyFormatter : IMessagePackFormatter<global::VelteDor.Shared.Protocol.Messages.UnderAttackNotify>
    {
        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::VelteDor.Shared.Protocol.Messages.UnderAttackNotify value, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }
            IFormatterResolver resolver = options.Resolver;
            writer.WriteArrayHeader(3);
            // Both ids are integers at the adjacent indices 0 and 1. Exchanging these two writes
            // would decode without error but swap target and attacker.
            writer.Write(value.TargetPlayerId);
            writer.Write(value.AttackerEntityId);
            resolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.AttackerName, options);
        }

        public global::VelteDor.Shared.Protocol.Messages.UnderAttackNotify Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            options.Security.DepthStep(ref reader);
            IFormatterResolver resolver = options.Resolver;
            int length = reader.ReadArrayHeader();
            global::VelteDor.Shared.Protocol.Messages.UnderAttackNotify underAttackNotify = new global::VelteDor.Shared.Protocol.Messages.UnderAttackNotify();
            // Example: the two-element array [5, 9] sets TargetPlayerId to 5 and AttackerEntityId
            // to 9, and leaves AttackerName as constructed. A fourth element would be skipped.
            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        underAttackNotify.TargetPlayerId = reader.ReadInt32();
                        break;
                    case 1:
                        underAttackNotify.AttackerEntityId = reader.ReadInt32();
                        break;
                    case 2:
                        underAttackNotify.AttackerName = resolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }

            // Restores the depth that DepthStep raised, once all elements have been consumed.
            int depth = reader.Depth;
            reader.Depth = depth - 1;
            return underAttackNotify;
        }
    }
}
