/*
 * Encodes a ConnectHello as six array slots and decodes them back by position: protocol version,
 * client id, player name, requested sector id, client time in milliseconds and an access token.
 * Integers go straight to the writer and strings through the resolver's string formatter. The
 * client time is the only 64-bit value.
 */
using VelteDor.Shared.Protocol.Messages;
using System.Buffers;
using MessagePack;
using MessagePack.Formatters;

namespace VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages
{
    public sealed class ConnectHelloFormatter : IMessagePackFormatter<global::VelteDor.Shared.Protocol.Messages.ConnectHello>
    {
        public void Serialize(ref MessagePackWriter writer, global::VelteDor.Shared.Protocol.Messages.ConnectHello value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            IFormatterResolver formatterResolver = options.Resolver;
            // The slot order is 0 ProtocolVersion, 1 ClientId, 2 PlayerName, 3 RequestedSectorId,
            // 4 ClientTimeMsUtc, 5 AccessToken, and the cases in Deserialize use the same numbers.
            writer.WriteArrayHeader(6);
            writer.Write(value.ProtocolVersion);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ClientId, options);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.PlayerName, options);
            writer.Write(value.RequestedSectorId);
            writer.Write(value.ClientTimeMsUtc);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.AccessToken, options);
        }

        public global::VelteDor.Shared.Protocol.Messages.ConnectHello Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            // Counts this object as one nesting level toward the options' maximum depth and throws
            // when that depth is exceeded; reader.Depth is restored after the loop.
            options.Security.DepthStep(ref reader);
            IFormatterResolver formatterResolver = options.Resolver;
            int num = reader.ReadArrayHeader();
            global::VelteDor.Shared.Protocol.Messages.ConnectHello result = new global::VelteDor.Shared.Protocol.Messages.ConnectHello();
            // A five-element array leaves AccessToken null, so the receiving code sees no token
            // rather than an error. A seventh entry would be skipped.
            for (int i = 0; i < num; i++)
            {
                switch (i)
                {
                    case 0:
                        result.ProtocolVersion = reader.ReadInt32();
                        break;
                    case 1:
                        result.ClientId = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    case 2:
                        result.PlayerName = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    case 3:
                        result.RequestedSectorId = reader.ReadInt32();
                        break;
                    case 4:
                        result.ClientTimeMsUtc = reader.ReadInt64();
                        break;
                    case 5:
                        result.AccessToken = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }

            reader.Depth--;
            return result;
        }
    }
}
