/*
 * Maps an ActionGranted message to a two-element MessagePack array, with ActionType as a string
 * through the resolver's string formatter and Duration as a float, and rebuilds it by position.
 * Null is written and read as nil. Extra elements are skipped, and missing ones leave the
 * constructor defaults.
 */
#pragma warning disable 219
#pragma warning disable 162
using System.Linq;
using MessagePack;
using MessagePack.Formatters;

namespace VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages
{
    using global::System.Buffers;
    using global::MessagePack;

    public sealed class ActionGrantedFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::VelteDor.Shared.Protocol.Messages.ActionGranted>
    {

        public void Serialize(ref MessagePackWriter writer, global::VelteDor.Shared.Protocol.Messages.ActionGranted value, MessagePackSerializerOptions options)
        {
            if (value == null) { writer.WriteNil(); return; }
            var formatterResolver = options.Resolver;
            // Two elements, index 0 for ActionType and index 1 for Duration, matching the two
            // cases in Deserialize.
            writer.WriteArrayHeader(2);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ActionType, options);
            writer.Write(value.Duration);
        }

        public global::VelteDor.Shared.Protocol.Messages.ActionGranted Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil()) return null;
            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            // A one-element array sets only ActionType. Duration keeps whatever the parameterless
            // constructor gives it.
            var length = reader.ReadArrayHeader();
            var ____result = new global::VelteDor.Shared.Protocol.Messages.ActionGranted();

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        ____result.ActionType = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    case 1:
                        ____result.Duration = reader.ReadSingle();
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }

            // Restores the depth raised by DepthStep before the object is handed back.
            reader.Depth--;
            return ____result;
        }
    }
}
