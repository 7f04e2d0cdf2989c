/*
 * Serializes a PlayerDestructionEvent as a three-element MessagePack array of PlayerId,
 * StationName and ServiceProviderId, in that order, and rebuilds it by reading the same positions.
 * The integer is written directly, while both strings go through the resolver's string formatter,
 * so either string can travel as nil. Deserialize returns null for a nil payload; otherwise it
 * creates the event and assigns each slot present in the array.
 */
using System.Buffers;
using System.Numerics;
using System.Runtime.CompilerServices;
using MessagePack;
using MessagePack.Formatters;



namespace VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages {
    public sealed class PlayerDestructionEventFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::VelteDor.Shared.Protocol.Messages.PlayerDestructionEvent>
    {

        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::VelteDor.Shared.Protocol.Messages.PlayerDestructionEvent value, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (value == null) { writer.WriteNil(); return; }

            var formatterResolver = options.Resolver;
            // Reordering these writes or changing the count of 3 changes the wire layout, and the
            // case numbers in Deserialize must be kept in step.
            writer.WriteArrayHeader(3);
            writer.Write(value.PlayerId);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.StationName, options);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ServiceProviderId, options);
        }

        public global::VelteDor.Shared.Protocol.Messages.PlayerDestructionEvent Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            // Increments reader.Depth against the security policy's maximum; the decrement after
            // the loop restores it.
            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            var length = reader.ReadArrayHeader();
            var ____result = new global::VelteDor.Shared.Protocol.Messages.PlayerDestructionEvent();

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        ____result.PlayerId = reader.ReadInt32();
                        break;
                    case 1:
                        ____result.StationName = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    case 2:
                        ____result.ServiceProviderId = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    // Indexes 3 and up are consumed with Skip so the reader stays positioned after
                    // the whole array.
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
