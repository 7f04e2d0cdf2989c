/*
 * Maps a TradeInviteDeniedNotify to a two-element MessagePack array, with TargetPlayerName at
 * index 0 and Message at index 1, and maps it back. Both strings go through the string formatter
 * from the options' resolver. Deserialize returns null for a nil token. Otherwise it returns a new
 * instance filled by position.
 */
using MessagePack;
using MessagePack.Formatters;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages
{
    public sealed class TradeInviteDeniedNotifyFormatter : IMessagePackFormatter<global::VelteDor.Shared.Protocol.Messages.TradeInviteDeniedNotify>
    {
        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::VelteDor.Shared.Protocol.Messages.TradeInviteDeniedNotify value, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }
            IFormatterResolver resolver = options.Resolver;
            // MessagePack arrays carry their length up front, so the header goes first. The count
            // 2 must match the two Serialize calls that follow, or every later value in the
            // enclosing payload is misread.
            writer.WriteArrayHeader(2);
            resolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.TargetPlayerName, options);
            resolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Message, options);
        }

        public global::VelteDor.Shared.Protocol.Messages.TradeInviteDeniedNotify Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            options.Security.DepthStep(ref reader);
            IFormatterResolver resolver = options.Resolver;
            int length = reader.ReadArrayHeader();
            global::VelteDor.Shared.Protocol.Messages.TradeInviteDeniedNotify tradeInviteDeniedNotify = new global::VelteDor.Shared.Protocol.Messages.TradeInviteDeniedNotify();
            // Example: an incoming array of three strings sets TargetPlayerName from element 0 and
            // Message from element 1, and skips element 2. An empty array returns an instance with
            // neither property set.
            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 1:
                        tradeInviteDeniedNotify.Message = resolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    case 0:
                        tradeInviteDeniedNotify.TargetPlayerName = resolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }

            // Undoes the DepthStep made before the header was read. Values the caller reads after
            // this object are then measured from the right depth.
            int depth = reader.Depth;
            reader.Depth = depth - 1;
            return tradeInviteDeniedNotify;
        }
    }
}
