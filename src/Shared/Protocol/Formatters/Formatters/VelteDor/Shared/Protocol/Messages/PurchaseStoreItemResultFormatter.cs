/*
 * Encodes a PurchaseStoreItemResult as a five-element MessagePack array of Success, Error,
 * RequestId, DefinitionId and Units, and decodes it by those positions. Success and the two
 * integers are written and read with the writer's and reader's primitive methods; Error and
 * RequestId go through the resolver's string and System.Guid formatters. A nil payload becomes
 * null, and slots missing from a shorter array keep the values the constructor set.
 */
using System.Buffers;
using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using MessagePack;
using MessagePack.Formatters;



namespace VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages {
    public sealed class PurchaseStoreItemResultFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::VelteDor.Shared.Protocol.Messages.PurchaseStoreItemResult>
    {

        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::VelteDor.Shared.Protocol.Messages.PurchaseStoreItemResult value, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (value == null) { writer.WriteNil(); return; }

            var formatterResolver = options.Resolver;
            writer.WriteArrayHeader(5);
            // Success is written as a MessagePack boolean, and ReadBoolean on the other side
            // throws if slot 0 holds anything else, such as the integer 1.
            writer.Write(value.Success);
            // Error passes through the string formatter, so a null Error is sent as nil and comes
            // back as null.
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Error, options);
            formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.RequestId, options);
            writer.Write(value.DefinitionId);
            writer.Write(value.Units);
        }

        public global::VelteDor.Shared.Protocol.Messages.PurchaseStoreItemResult Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            // Counted against the security depth limit and paired with the reader.Depth-- before
            // the return.
            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            var length = reader.ReadArrayHeader();
            var ____result = new global::VelteDor.Shared.Protocol.Messages.PurchaseStoreItemResult();

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        ____result.Success = reader.ReadBoolean();
                        break;
                    case 1:
                        ____result.Error = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    case 2:
                        ____result.RequestId = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                        break;
                    case 3:
                        ____result.DefinitionId = reader.ReadInt32();
                        break;
                    case 4:
                        ____result.Units = reader.ReadInt32();
                        break;
                    // Anything past index 4 is skipped so the reader ends after the whole array.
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
