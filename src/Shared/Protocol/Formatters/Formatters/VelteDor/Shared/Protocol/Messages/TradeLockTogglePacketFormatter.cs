/*
 * Writes a TradeLockTogglePacket as a two-element MessagePack array, SessionId followed by the
 * Locked boolean, and reads it back by position. A null packet round-trips as nil. For any non-nil
 * input Deserialize allocates a new instance.
 */
using MessagePack;
using MessagePack.Formatters;
using System;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages
{
    public sealed class TradeLockTogglePacketFormatter : IMessagePackFormatter<global::VelteDor.Shared.Protocol.Messages.TradeLockTogglePacket>
    {
        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::VelteDor.Shared.Protocol.Messages.TradeLockTogglePacket value, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }
            // The resolver is looked up once and reused. GetFormatterWithVerify throws if the
            // resolver has no formatter for Guid, so the options passed in must carry a resolver
            // that covers Guid.
            IFormatterResolver resolver = options.Resolver;
            writer.WriteArrayHeader(2);
            resolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.SessionId, options);
            writer.Write(value.Locked);
        }

        public global::VelteDor.Shared.Protocol.Messages.TradeLockTogglePacket Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            options.Security.DepthStep(ref reader);
            IFormatterResolver resolver = options.Resolver;
            // A zero-length array skips the loop entirely and yields a packet with SessionId and
            // Locked as constructed. Locked then holds the constructor's value, not a value sent
            // by the peer.
            int length = reader.ReadArrayHeader();
            global::VelteDor.Shared.Protocol.Messages.TradeLockTogglePacket tradeLockTogglePacket = new global::VelteDor.Shared.Protocol.Messages.TradeLockTogglePacket();
            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 1:
                        tradeLockTogglePacket.Locked = reader.ReadBoolean();
                        break;
                    case 0:
                        tradeLockTogglePacket.SessionId = resolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }

            int depth = reader.Depth;
            reader.Depth = depth - 1;
            return tradeLockTogglePacket;
        }
    }
}
