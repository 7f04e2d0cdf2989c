/*
 * Carries a PlayerReconstructRequest as a two-element MessagePack array of PlayerId (signed
 * 32-bit) and RequestId (unsigned 32-bit), encoded and decoded by position with the writer's and
 * reader's integer methods.
 */
using System.Buffers;
using System.Numerics;
using System.Runtime.CompilerServices;
using MessagePack;
using MessagePack.Formatters;



namespace VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages {
    public sealed class PlayerReconstructRequestFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::VelteDor.Shared.Protocol.Messages.PlayerReconstructRequest>
    {

        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::VelteDor.Shared.Protocol.Messages.PlayerReconstructRequest value, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (value == null) { writer.WriteNil(); return; }

            writer.WriteArrayHeader(2);
            writer.Write(value.PlayerId);
            // The unsigned overload of Write is chosen here, so RequestId values above
            // int.MaxValue, such as 3000000000, are still written exactly and read back by
            // ReadUInt32.
            writer.Write(value.RequestId);
        }

        public global::VelteDor.Shared.Protocol.Messages.PlayerReconstructRequest Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            options.Security.DepthStep(ref reader);
            var length = reader.ReadArrayHeader();
            var ____result = new global::VelteDor.Shared.Protocol.Messages.PlayerReconstructRequest();

            // Any slot the array lacks stays at the object's constructed value; a one-element
            // array, for example, fills only PlayerId.
            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        ____result.PlayerId = reader.ReadInt32();
                        break;
                    case 1:
                        ____result.RequestId = reader.ReadUInt32();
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
