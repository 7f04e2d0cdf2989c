/*
 * Serializes a PurchaseStoreItemPacket as a four-element MessagePack array in the order
 * ServiceProviderId, DefinitionId, Units, RequestId, and deserializes it by the same positions.
 * The two integers use the writer's and reader's Int32 methods directly, while the string and the
 * System.Guid are delegated to formatters from the options' resolver. Serialize writes nil for a
 * null packet, and Deserialize turns nil back into null.
 */
using System.Buffers;
using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using MessagePack;
using MessagePack.Formatters;



namespace VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages {
    public sealed class PurchaseStoreItemPacketFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::VelteDor.Shared.Protocol.Messages.PurchaseStoreItemPacket>
    {

        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::VelteDor.Shared.Protocol.Messages.PurchaseStoreItemPacket value, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (value == null) { writer.WriteNil(); return; }

            var formatterResolver = options.Resolver;
            // This order differs from PurchaseStoreItemResult, which puts RequestId at index 2 and
            // DefinitionId and Units at 3 and 4, so neither layout can be read with the other's
            // formatter.
            writer.WriteArrayHeader(4);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ServiceProviderId, options);
            writer.Write(value.DefinitionId);
            // Units travels as any signed 32-bit value; zero and negative counts pass through this
            // formatter unchanged.
            writer.Write(value.Units);
            formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.RequestId, options);
        }

        public global::VelteDor.Shared.Protocol.Messages.PurchaseStoreItemPacket Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            var length = reader.ReadArrayHeader();
            var ____result = new global::VelteDor.Shared.Protocol.Messages.PurchaseStoreItemPacket();

            // A two-element array assigns only ServiceProviderId and DefinitionId, leaving Units
            // and RequestId at their constructed values.
            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        ____result.ServiceProviderId = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    case 1:
                        ____result.DefinitionId = reader.ReadInt32();
                        break;
                    case 2:
                        ____result.Units = reader.ReadInt32();
                        break;
                    case 3:
                        ____result.RequestId = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                        break;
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
