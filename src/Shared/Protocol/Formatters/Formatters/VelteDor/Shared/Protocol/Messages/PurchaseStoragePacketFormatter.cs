/*
 * Maps a PurchaseStoragePacket to a three-element MessagePack array holding BoxName, RequestId and
 * ServiceProviderId, and reads it back by the same positions. Every slot is handled by a formatter
 * from the options' resolver, two for string and one for System.Guid, so the byte form of
 * RequestId is whatever that Guid formatter produces. A nil payload deserializes to null;
 * otherwise a new packet is created and each slot present is assigned.
 */
using System.Buffers;
using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using MessagePack;
using MessagePack.Formatters;



namespace VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages {
    public sealed class PurchaseStoragePacketFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::VelteDor.Shared.Protocol.Messages.PurchaseStoragePacket>
    {

        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::VelteDor.Shared.Protocol.Messages.PurchaseStoragePacket value, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (value == null) { writer.WriteNil(); return; }

            // The resolver is read once and reused for all three lookups.
            var formatterResolver = options.Resolver;
            writer.WriteArrayHeader(3);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.BoxName, options);
            formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.RequestId, options);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ServiceProviderId, options);
        }

        public global::VelteDor.Shared.Protocol.Messages.PurchaseStoragePacket Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            // DepthStep counts this object against the security depth limit and throws if the
            // limit is exceeded; reader.Depth-- after the loop gives the level back.
            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            var length = reader.ReadArrayHeader();
            var ____result = new global::VelteDor.Shared.Protocol.Messages.PurchaseStoragePacket();

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        ____result.BoxName = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    case 1:
                        ____result.RequestId = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                        break;
                    case 2:
                        ____result.ServiceProviderId = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    // Slots after index 2 are consumed by Skip, so a four-element array still
                    // leaves the reader just past this packet.
                    default:
                        reader.Skip();
                        break;
                }
            }

            reader.Depth--;
            return ____result;
        }
    }

}
