/*
 * Serializes the full state of a trade session as an eleven-element MessagePack array and reads it
 * back by position. In order, the array holds the session Guid, the partner's id and name, both
 * sides' offered item lists, four lock and confirm flags, the Active flag and an EndReason string.
 * Each side's offer is a nested List<TradeOfferItemDto> encoded by the resolver's list formatter.
 * Deserialize maps only indices 0 to 10 and skips the rest. The order of writes in Serialize and
 * the case numbers in Deserialize must therefore change together.
 */
using MessagePack;
using MessagePack.Formatters;
using System;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages
{
    public sealed class TradeSessionStatePacketFormatter : IMessagePackFormatter<global::VelteDor.Shared.Protocol.Messages.TradeSessionStatePacket>
    {
        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::VelteDor.Shared.Protocol.Messages.TradeSessionStatePacket value, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }
            IFormatterResolver resolver = options.Resolver;
            // Eleven matches the writes below: one Guid, one int, two strings, two lists and five
            // booleans.
            writer.WriteArrayHeader(11);
            resolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.SessionId, options);
            writer.Write(value.PartnerPlayerId);
            resolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.PartnerPlayerName, options);
            resolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::VelteDor.Shared.Protocol.Messages.TradeOfferItemDto>>().Serialize(ref writer, value.SelfOffer, options);
            resolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::VelteDor.Shared.Protocol.Messages.TradeOfferItemDto>>().Serialize(ref writer, value.PartnerOffer, options);
            // The five flags are consecutive booleans at indices 5 to 9, with nothing else to tell
            // them apart. Reordering any of these writes still decodes without error but assigns
            // each flag to a different property.
            writer.Write(value.SelfLocked);
            writer.Write(value.PartnerLocked);
            writer.Write(value.SelfConfirmed);
            writer.Write(value.PartnerConfirmed);
            writer.Write(value.Active);
            resolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.EndReason, options);
        }

        public global::VelteDor.Shared.Protocol.Messages.TradeSessionStatePacket Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            options.Security.DepthStep(ref reader);
            IFormatterResolver resolver = options.Resolver;
            // Example: an array of six elements fills SessionId through SelfLocked. PartnerLocked,
            // both confirm flags, Active and EndReason keep their constructed values. A short
            // array therefore cannot be told apart from one that sent explicit values equal to
            // those constructed values.
            int length = reader.ReadArrayHeader();
            global::VelteDor.Shared.Protocol.Messages.TradeSessionStatePacket tradeSessionStatePacket = new global::VelteDor.Shared.Protocol.Messages.TradeSessionStatePacket();
            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        tradeSessionStatePacket.SessionId = resolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                        break;
                    case 1:
                        tradeSessionStatePacket.PartnerPlayerId = reader.ReadInt32();
                        break;
                    case 2:
                        tradeSessionStatePacket.PartnerPlayerName = resolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    case 3:
                        // Each offer list is read as a nested array, and the resolver's formatter
                        // for TradeOfferItemDto decodes its entries. The list and each item step
                        // the reader's depth further.
                        tradeSessionStatePacket.SelfOffer = resolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::VelteDor.Shared.Protocol.Messages.TradeOfferItemDto>>().Deserialize(ref reader, options);
                        break;
                    case 4:
                        tradeSessionStatePacket.PartnerOffer = resolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::VelteDor.Shared.Protocol.Messages.TradeOfferItemDto>>().Deserialize(ref reader, options);
                        break;
                    case 5:
                        tradeSessionStatePacket.SelfLocked = reader.ReadBoolean();
                        break;
                    case 6:
                        tradeSessionStatePacket.PartnerLocked = reader.ReadBoolean();
                        break;
                    case 7:
                        tradeSessionStatePacket.SelfConfirmed = reader.ReadBoolean();
                        break;
                    case 8:
                        tradeSessionStatePacket.PartnerConfirmed = reader.ReadBoolean();
                        break;
                    case 9:
                        tradeSessionStatePacket.Active = reader.ReadBoolean();
                        break;
                    case 10:
                        tradeSessionStatePacket.EndReason = resolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }

            // Brings the depth back to its value before this packet, after every element on the
            // wire has been consumed.
            int depth = reader.Depth;
            reader.Depth = depth - 1;
            return tradeSessionStatePacket;
        }
    }
}
