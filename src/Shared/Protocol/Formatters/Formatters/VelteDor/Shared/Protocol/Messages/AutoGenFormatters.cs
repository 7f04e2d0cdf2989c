/*
 * Converts a set of protocol message types to and from MessagePack arrays, with one formatter
 * class per type implementing the library's IMessagePackFormatter contract. Each Serialize writes
 * nil for a null object; otherwise it writes an array header followed by the members in a fixed
 * positional order. The matching Deserialize reads the header, assigns each element by its index
 * into a local, skips any elements past the known ones, and only then builds the object and copies
 * the locals in. Strings, vectors, quaternions, Guids, lists and the event-type enum are handed to
 * whatever formatter options.Resolver returns. Array position is the whole wire contract:
 * appending members at the end stays readable by older readers, but reordering or inserting in the
 * middle shifts every later index.
 */
using MessagePack;
using System;
using System.Buffers;

#pragma warning disable CS0105
#pragma warning disable CS0618
#pragma warning disable CS1591
#pragma warning disable SA1129
#pragma warning disable SA1300
#pragma warning disable SA1309
#pragma warning disable SA1312
#pragma warning disable SA1649
#pragma warning disable SA1403


namespace VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages
{
    /// <summary>
    /// Lays out a ReliableEvent as a seven-element array: index 0 Type, 1 ServerTick, 2 PlayerId, 3
    /// IntA, 4 IntB, 5 VecA, 6 StrA. Serialize and Deserialize must keep this same order.
    /// </summary>
    public sealed class ReliableEventFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::VelteDor.Shared.Protocol.Messages.ReliableEvent>
    {
        /// <summary>
        /// Writes either a single nil or the seven-element array, delegating the enum, vector and
        /// string members to formatters from the resolver.
        /// </summary>
        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::VelteDor.Shared.Protocol.Messages.ReliableEvent value, global::MessagePack.MessagePackSerializerOptions options)
        {
            
            // A null message becomes one nil token, which Deserialize turns back into null through
            // TryReadNil. Without this check, the member reads below would throw
            // NullReferenceException.
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            // The resolver is fetched once and reused for every nested member, so the whole
            // message is encoded with the same resolver configuration the caller passed in.
            var formatterResolver = options.Resolver;
            // The count must equal the number of values written after it. If a member were added
            // below without raising this number, a reader would stop after seven values and take
            // the extra value as the start of whatever comes next in the stream.
            writer.WriteArrayHeader(7);
            // The enum is not written inline: its encoding is whatever the resolver's formatter
            // for ReliableEventType produces. Deserialize asks the resolver for the same formatter
            // at index 0, so both sides stay in step.
            formatterResolver.GetFormatterWithVerify<global::VelteDor.Shared.Protocol.Messages.ReliableEventType>().Serialize(ref writer, value.Type, options);
            // Write(int) emits the shortest MessagePack integer form for the value. For example, a
            // tick of 100 takes one byte, while 70000 takes five (a marker plus four bytes).
            writer.Write(value.ServerTick);
            writer.Write(value.PlayerId);
            writer.Write(value.IntA);
            writer.Write(value.IntB);
            // VecA goes through the resolver's Vec3f formatter at index 5, so its inner layout is
            // defined there rather than here.
            formatterResolver.GetFormatterWithVerify<global::VelteDor.Shared.Protocol.Vec3f>().Serialize(ref writer, value.VecA, options);
            // StrA is the last element, so a peer that sends only six elements leaves it null on
            // the reading side.
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.StrA, options);
        }

        /// <summary>
        /// Rebuilds a ReliableEvent by reading elements by position. It tolerates arrays that are
        /// shorter or longer than seven, keeping defaults for missing members and skipping extra
        /// ones.
        /// </summary>
        public global::VelteDor.Shared.Protocol.Messages.ReliableEvent Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
        {
            // TryReadNil consumes a nil token and reports true; otherwise the reader is left
            // untouched, positioned at the array header.
            if (reader.TryReadNil())
            {
                    return null;
            }

            // DepthStep raises reader.Depth and throws once the nesting limit in options.Security
            // is exceeded. This bounds recursion on deeply nested input, and the decrement just
            // before the return balances it.
            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            // The length comes from the wire rather than being assumed to be seven, which is what
            // lets older or newer peers with different member counts still be read.
            var length = reader.ReadArrayHeader();
            // Every local starts at its default, so members whose index never arrives keep it. For
            // example, a five-element array leaves VecA at default(Vec3f) and StrA null.
            var __Type__ = default(global::VelteDor.Shared.Protocol.Messages.ReliableEventType);
            var __ServerTick__ = default(int);
            var __PlayerId__ = default(int);
            var __IntA__ = default(int);
            var __IntB__ = default(int);
            var __VecA__ = default(global::VelteDor.Shared.Protocol.Vec3f);
            var __StrA__ = default(string);
            
            // The loop index is the member key: element i is routed by the switch to the member
            // that Serialize wrote at position i.
            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        // Reads the enum with the same resolver-supplied formatter that Serialize
                        // used.
                        __Type__ = formatterResolver.GetFormatterWithVerify<global::VelteDor.Shared.Protocol.Messages.ReliableEventType>().Deserialize(ref reader, options);
                        break;
                    case 1:
                        // ReadInt32 accepts any MessagePack integer encoding, but the value must
                        // fit in an int, so a 64-bit tick from a peer fails here instead of being
                        // truncated.
                        __ServerTick__ = reader.ReadInt32();
                        break;
                    case 2:
                        __PlayerId__ = reader.ReadInt32();
                        break;
                    case 3:
                        __IntA__ = reader.ReadInt32();
                        break;
                    case 4:
                        __IntB__ = reader.ReadInt32();
                        break;
                    case 5:
                        __VecA__ = formatterResolver.GetFormatterWithVerify<global::VelteDor.Shared.Protocol.Vec3f>().Deserialize(ref reader, options);
                        break;
                    case 6:
                        __StrA__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    default:
                        // Skip consumes one complete element, including any nested arrays or maps,
                        // so the stream stays aligned. For example, with a nine-element array,
                        // indices 7 and 8 are skipped and the reader ends just past the message.
                        reader.Skip();
                        break;
                }
            }

            // The object is created only after every element has been read. A read failure midway
            // therefore throws before any partially filled ReliableEvent exists. This relies on a
            // public parameterless constructor and settable members.
            var ____result = new global::VelteDor.Shared.Protocol.Messages.ReliableEvent();
            ____result.Type = __Type__;
            ____result.ServerTick = __ServerTick__;
            ____result.PlayerId = __PlayerId__;
            ____result.IntA = __IntA__;
            ____result.IntB = __IntB__;
            ____result.VecA = __VecA__;
            ____result.StrA = __StrA__;
            // Undoes the DepthStep above so that the next sibling value at this level is not
            // counted as nested one level deeper.
            reader.Depth--;
            return ____result;
        }
    }
}
namespace VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages
{
    /// <summary>
    /// Encodes ReliableEventType as a single MessagePack integer. There is no nil branch because an
    /// enum is a value type and cannot be null.
    /// </summary>
    public sealed class ReliableEventTypeFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::VelteDor.Shared.Protocol.Messages.ReliableEventType>
    {

        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::VelteDor.Shared.Protocol.Messages.ReliableEventType value, global::MessagePack.MessagePackSerializerOptions options)
        {
            // The value is narrowed to byte before writing. In an unchecked context, an underlying
            // value above 255 keeps only its low eight bits, so 256 would go out as 0.
            writer.Write((byte)value);
        }

        public global::VelteDor.Shared.Protocol.Messages.ReliableEventType Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
        {
            // ReadByte requires an integer in 0..255. The cast to the enum checks nothing further,
            // so a number with no declared member arrives as an enum holding that raw value, and
            // code switching on Type must allow for it.
            return (global::VelteDor.Shared.Protocol.Messages.ReliableEventType)reader.ReadByte();
        }
    }

}
namespace VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages
{
    /// <summary>
    /// Lays out a RequestAction as three elements: 0 PlayerId, 1 ActionType, 2 TargetPosition.
    /// </summary>
    public sealed class RequestActionFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::VelteDor.Shared.Protocol.Messages.RequestAction>
    {
        /// <summary>
        /// Writes nil for a null request; otherwise it writes the three-element array, with the
        /// string and optional position encoded through the resolver.
        /// </summary>
        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::VelteDor.Shared.Protocol.Messages.RequestAction value, global::MessagePack.MessagePackSerializerOptions options)
        {
            
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            // Only the two non-primitive members need the resolver; PlayerId is written directly.
            var formatterResolver = options.Resolver;
            // The header of 3 must match the three writes below.
            writer.WriteArrayHeader(3);
            writer.Write(value.PlayerId);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ActionType, options);
            // TargetPosition is written with the formatter for the nullable Vec3f type, and index
            // 2 is read back with that same type, so an absent target round-trips as absent.
            formatterResolver.GetFormatterWithVerify<global::VelteDor.Shared.Protocol.Vec3f?>().Serialize(ref writer, value.TargetPosition, options);
        }

        /// <summary>
        /// Reads a RequestAction by position, defaulting missing trailing members and skipping
        /// extras.
        /// </summary>
        public global::VelteDor.Shared.Protocol.Messages.RequestAction Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                    return null;
            }

            // Paired with the Depth decrement before the return.
            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            // The count is read from the wire; a peer sending only two elements still
            // deserializes, with no target position.
            var length = reader.ReadArrayHeader();
            var __PlayerId__ = default(int);
            var __ActionType__ = default(string);
            // Starts as null, so a missing index 2 and an explicit nil on the wire give the same
            // result.
            var __TargetPosition__ = default(global::VelteDor.Shared.Protocol.Vec3f?);
            
            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        // PlayerId must fit in an int; wider integers fail the read.
                        __PlayerId__ = reader.ReadInt32();
                        break;
                    case 1:
                        // A nil string on the wire yields a null ActionType, so consumers cannot
                        // assume it is non-null.
                        __ActionType__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    case 2:
                        __TargetPosition__ = formatterResolver.GetFormatterWithVerify<global::VelteDor.Shared.Protocol.Vec3f?>().Deserialize(ref reader, options);
                        break;
                    default:
                        // Extra elements from a longer array are consumed whole, keeping the
                        // reader aligned for the following value.
                        reader.Skip();
                        break;
                }
            }

            // Built only after the loop finishes, so a failed read never hands back a
            // half-populated request.
            var ____result = new global::VelteDor.Shared.Protocol.Messages.RequestAction();
            ____result.PlayerId = __PlayerId__;
            ____result.ActionType = __ActionType__;
            ____result.TargetPosition = __TargetPosition__;
            // Balances the DepthStep taken at the start.
            reader.Depth--;
            return ____result;
        }
    }
}
namespace VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages
{
    /// <summary>
    /// Lays out a RequestInventoryPacket as a one-element array holding RequestId.
    /// </summary>
    public sealed class RequestInventoryPacketFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::VelteDor.Shared.Protocol.Messages.RequestInventoryPacket>
    {
        /// <summary>
        /// Writes nil for a null packet; otherwise it writes a one-element array with the Guid.
        /// </summary>
        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::VelteDor.Shared.Protocol.Messages.RequestInventoryPacket value, global::MessagePack.MessagePackSerializerOptions options)
        {
            
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            // The Guid is not a primitive MessagePack type, so its encoding is taken from the
            // resolver.
            var formatterResolver = options.Resolver;
            // A one-element array is still used, rather than the bare Guid, so that later members
            // can be appended at index 1 without breaking readers.
            writer.WriteArrayHeader(1);
            formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.RequestId, options);
        }

        /// <summary>
        /// Reads the packet by position, with extra elements skipped.
        /// </summary>
        public global::VelteDor.Shared.Protocol.Messages.RequestInventoryPacket Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                    return null;
            }

            // Paired with the Depth decrement before the return.
            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            // An empty array (length 0) is accepted and yields Guid.Empty as RequestId.
            var length = reader.ReadArrayHeader();
            var __RequestId__ = default(global::System.Guid);
            
            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        // The same resolver formatter as Serialize decodes the Guid, so the two
                        // sides must share resolver configuration.
                        __RequestId__ = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                        break;
                    default:
                        // Elements beyond index 0 are skipped whole.
                        reader.Skip();
                        break;
                }
            }

            // Created after all elements have been consumed.
            var ____result = new global::VelteDor.Shared.Protocol.Messages.RequestInventoryPacket();
            ____result.RequestId = __RequestId__;
            // Balances the DepthStep above.
            reader.Depth--;
            return ____result;
        }
    }
}

namespace VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages
{
    /// <summary>
    /// Lays out a RequestItemDefinitions as a one-element array holding ClientHash.
    /// </summary>
    public sealed class RequestItemDefinitionsFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::VelteDor.Shared.Protocol.Messages.RequestItemDefinitions>
    {
        /// <summary>
        /// Writes nil for a null request; otherwise it writes a one-element array with the string.
        /// </summary>
        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::VelteDor.Shared.Protocol.Messages.RequestItemDefinitions value, global::MessagePack.MessagePackSerializerOptions options)
        {
            
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            // The string goes through the resolver's string formatter, which writes nil for a null
            // ClientHash.
            var formatterResolver = options.Resolver;
            writer.WriteArrayHeader(1);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ClientHash, options);
        }

        /// <summary>
        /// Reads the request by position.
        /// </summary>
        public global::VelteDor.Shared.Protocol.Messages.RequestItemDefinitions Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                    return null;
            }

            // Paired with the Depth decrement before the return.
            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            var length = reader.ReadArrayHeader();
            // A zero-length array and an explicit nil at index 0 both leave ClientHash null, so
            // the receiver cannot tell the two apart.
            var __ClientHash__ = default(string);
            
            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        // Decoded with the resolver's string formatter, mirroring Serialize.
                        __ClientHash__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    default:
                        // Extra trailing elements are skipped so the reader ends just past this
                        // array.
                        reader.Skip();
                        break;
                }
            }

            // Created only after the loop completes.
            var ____result = new global::VelteDor.Shared.Protocol.Messages.RequestItemDefinitions();
            ____result.ClientHash = __ClientHash__;
            // Balances the DepthStep above.
            reader.Depth--;
            return ____result;
        }
    }
}

namespace VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages
{
    /// <summary>
    /// Lays out a RequestStorageId as two elements: 0 SlotIndex, 1 ClientTimeMsUtc.
    /// </summary>
    public sealed class RequestStorageIdFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::VelteDor.Shared.Protocol.Messages.RequestStorageId>
    {
        /// <summary>
        /// Both members are primitives written straight to the writer, so no resolver is fetched.
        /// </summary>
        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::VelteDor.Shared.Protocol.Messages.RequestStorageId value, global::MessagePack.MessagePackSerializerOptions options)
        {
            
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            // The header of 2 must stay in step with the two writes below.
            writer.WriteArrayHeader(2);
            // SlotIndex is written as the shortest integer form; small values such as 3 take one
            // byte.
            writer.Write(value.SlotIndex);
            // Write(long) also picks the shortest form. A value above the 32-bit unsigned range,
            // such as 5,000,000,000, takes nine bytes.
            writer.Write(value.ClientTimeMsUtc);
        }

        /// <summary>
        /// Reads the request by position, with no resolver needed because both members are
        /// primitives.
        /// </summary>
        public global::VelteDor.Shared.Protocol.Messages.RequestStorageId Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            // Paired with the Depth decrement before the return.
            options.Security.DepthStep(ref reader);
            // The length comes from the wire; a one-element array leaves ClientTimeMsUtc at 0.
            var length = reader.ReadArrayHeader();
            var __SlotIndex__ = default(int);
            var __ClientTimeMsUtc__ = default(long);
            
            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        // SlotIndex must fit in an int, or the read fails.
                        __SlotIndex__ = reader.ReadInt32();
                        break;
                    case 1:
                        // Index 1 is read as a 64-bit integer, matching the long written by
                        // Serialize.
                        __ClientTimeMsUtc__ = reader.ReadInt64();
                        break;
                    default:
                        // Elements past index 1 are consumed whole.
                        reader.Skip();
                        break;
                }
            }

            // Built after reading so that a failure leaves no partial object.
            var ____result = new global::VelteDor.Shared.Protocol.Messages.RequestStorageId();
            ____result.SlotIndex = __SlotIndex__;
            ____result.ClientTimeMsUtc = __ClientTimeMsUtc__;
            // Balances the DepthStep above.
            reader.Depth--;
            return ____result;
        }
    }
}
namespace VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages
{
    /// <summary>
    /// Lays out a SaveBlueprintRequestPacket as three strings: 0 StackInstanceId, 1 RequestId, 2
    /// DnaString.
    /// </summary>
    public sealed class SaveBlueprintRequestPacketFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::VelteDor.Shared.Protocol.Messages.SaveBlueprintRequestPacket>
    {
        /// <summary>
        /// Writes nil for a null packet; otherwise it writes the three strings in positional order.
        /// </summary>
        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::VelteDor.Shared.Protocol.Messages.SaveBlueprintRequestPacket value, global::MessagePack.MessagePackSerializerOptions options)
        {
            
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            // All three members are strings encoded through the resolver.
            var formatterResolver = options.Resolver;
            // Because every element has the same type, swapping two of these writes would not
            // cause any read error; the values would simply land in the wrong members on the other
            // side.
            writer.WriteArrayHeader(3);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.StackInstanceId, options);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.RequestId, options);
            // DnaString comes last, so a two-element array from a peer leaves it null when read.
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.DnaString, options);
        }

        /// <summary>
        /// Reads the three strings by position into their members.
        /// </summary>
        public global::VelteDor.Shared.Protocol.Messages.SaveBlueprintRequestPacket Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                    return null;
            }

            // Paired with the Depth decrement before the return.
            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            // The count from the wire decides how many of the three strings are filled; the rest
            // stay null.
            var length = reader.ReadArrayHeader();
            var __StackInstanceId__ = default(string);
            var __RequestId__ = default(string);
            var __DnaString__ = default(string);
            
            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        // Index 0 is always treated as StackInstanceId; no type check
                        // distinguishes it from the other strings.
                        __StackInstanceId__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    case 1:
                        __RequestId__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    case 2:
                        __DnaString__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    default:
                        // Extra elements beyond index 2 are skipped intact.
                        reader.Skip();
                        break;
                }
            }

            // Created only once every element has been consumed.
            var ____result = new global::VelteDor.Shared.Protocol.Messages.SaveBlueprintRequestPacket();
            ____result.StackInstanceId = __StackInstanceId__;
            ____result.RequestId = __RequestId__;
            ____result.DnaString = __DnaString__;
            // Balances the DepthStep above.
            reader.Depth--;
            return ____result;
        }
    }
}

namespace VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages
{
    /// <summary>
    /// Lays out a SaveBlueprintResponsePacket as five elements: 0 Success, 1 Error, 2
    /// BlueprintRegistryId, 3 RequestId, 4 NewStackInstanceId.
    /// </summary>
    public sealed class SaveBlueprintResponsePacketFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::VelteDor.Shared.Protocol.Messages.SaveBlueprintResponsePacket>
    {
        /// <summary>
        /// Writes nil for a null response; otherwise it writes the five-element array, mixing
        /// direct primitive writes with resolver-encoded strings.
        /// </summary>
        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::VelteDor.Shared.Protocol.Messages.SaveBlueprintResponsePacket value, global::MessagePack.MessagePackSerializerOptions options)
        {
            
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            // The resolver is needed only for the string members.
            var formatterResolver = options.Resolver;
            writer.WriteArrayHeader(5);
            // A bool is written as the MessagePack true or false token, which is one byte.
            writer.Write(value.Success);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Error, options);
            // The registry id is written as the shortest integer form between the two strings.
            writer.Write(value.BlueprintRegistryId);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.RequestId, options);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.NewStackInstanceId, options);
        }

        /// <summary>
        /// Reads the response by position, defaulting missing trailing members.
        /// </summary>
        public global::VelteDor.Shared.Protocol.Messages.SaveBlueprintResponsePacket Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                    return null;
            }

            // Paired with the Depth decrement before the return.
            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            var length = reader.ReadArrayHeader();
            // A missing index 0 leaves Success false, so a truncated response reads as a failure.
            var __Success__ = default(bool);
            var __Error__ = default(string);
            var __BlueprintRegistryId__ = default(int);
            var __RequestId__ = default(string);
            var __NewStackInstanceId__ = default(string);
            
            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        // ReadBoolean expects a MessagePack boolean token; an integer 0 or 1 at
                        // this position is not accepted.
                        __Success__ = reader.ReadBoolean();
                        break;
                    case 1:
                        __Error__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    case 2:
                        // Must fit in an int, matching the int written by Serialize.
                        __BlueprintRegistryId__ = reader.ReadInt32();
                        break;
                    case 3:
                        __RequestId__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    case 4:
                        __NewStackInstanceId__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    default:
                        // Elements past index 4 are consumed whole.
                        reader.Skip();
                        break;
                }
            }

            // Created after the loop so that a failed read never returns a partial response.
            var ____result = new global::VelteDor.Shared.Protocol.Messages.SaveBlueprintResponsePacket();
            ____result.Success = __Success__;
            ____result.Error = __Error__;
            ____result.BlueprintRegistryId = __BlueprintRegistryId__;
            ____result.RequestId = __RequestId__;
            ____result.NewStackInstanceId = __NewStackInstanceId__;
            // Balances the DepthStep above.
            reader.Depth--;
            return ____result;
        }
    }
}

namespace VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages
{
    /// <summary>
    /// Lays out a SectorJumpAck as seven elements: 0 PlayerId, 1 NewSectorId, 2 NewSectorSeed, 3
    /// SpawnPosition, 4 SpawnRotation, 5 ServerTimeMsUtc, 6 ServerTick.
    /// </summary>
    public sealed class SectorJumpAckFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::VelteDor.Shared.Protocol.Messages.SectorJumpAck>
    {
        /// <summary>
        /// Writes nil for a null ack; otherwise it writes the seven-element array, with the
        /// position and rotation encoded by their resolver formatters.
        /// </summary>
        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::VelteDor.Shared.Protocol.Messages.SectorJumpAck value, global::MessagePack.MessagePackSerializerOptions options)
        {
            
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            // Needed for the Vec3f and Quatf members.
            var formatterResolver = options.Resolver;
            // The header of 7 must match the seven writes below.
            writer.WriteArrayHeader(7);
            writer.Write(value.PlayerId);
            writer.Write(value.NewSectorId);
            writer.Write(value.NewSectorSeed);
            // The spawn position and rotation are encoded by whatever formatters the resolver
            // holds for Vec3f and Quatf.
            formatterResolver.GetFormatterWithVerify<global::VelteDor.Shared.Protocol.Vec3f>().Serialize(ref writer, value.SpawnPosition, options);
            formatterResolver.GetFormatterWithVerify<global::VelteDor.Shared.Protocol.Quatf>().Serialize(ref writer, value.SpawnRotation, options);
            // Index 5 is a 64-bit value and index 6 a 32-bit one; Deserialize reads them with
            // matching widths.
            writer.Write(value.ServerTimeMsUtc);
            writer.Write(value.ServerTick);
        }

        /// <summary>
        /// Reads the ack by position, defaulting missing trailing members.
        /// </summary>
        public global::VelteDor.Shared.Protocol.Messages.SectorJumpAck Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                    return null;
            }

            // Paired with the Depth decrement before the return; the Vec3f and Quatf formatters
            // may take their own depth steps underneath it.
            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            // The count from the wire decides how many members are filled; a five-element array
            // leaves ServerTimeMsUtc and ServerTick at 0.
            var length = reader.ReadArrayHeader();
            var __PlayerId__ = default(int);
            var __NewSectorId__ = default(int);
            var __NewSectorSeed__ = default(int);
            var __SpawnPosition__ = default(global::VelteDor.Shared.Protocol.Vec3f);
            var __SpawnRotation__ = default(global::VelteDor.Shared.Protocol.Quatf);
            var __ServerTimeMsUtc__ = default(long);
            var __ServerTick__ = default(int);
            
            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        __PlayerId__ = reader.ReadInt32();
                        break;
                    case 1:
                        __NewSectorId__ = reader.ReadInt32();
                        break;
                    case 2:
                        __NewSectorSeed__ = reader.ReadInt32();
                        break;
                    case 3:
                        // Decoded with the same resolver formatter that Serialize used for index
                        // 3.
                        __SpawnPosition__ = formatterResolver.GetFormatterWithVerify<global::VelteDor.Shared.Protocol.Vec3f>().Deserialize(ref reader, options);
                        break;
                    case 4:
                        __SpawnRotation__ = formatterResolver.GetFormatterWithVerify<global::VelteDor.Shared.Protocol.Quatf>().Deserialize(ref reader, options);
                        break;
                    case 5:
                        // Read as Int64, matching the long that Serialize wrote.
                        __ServerTimeMsUtc__ = reader.ReadInt64();
                        break;
                    case 6:
                        // ServerTick must fit in an int.
                        __ServerTick__ = reader.ReadInt32();
                        break;
                    default:
                        // Extra trailing elements are skipped whole.
                        reader.Skip();
                        break;
                }
            }

            // Built after all elements are read.
            var ____result = new global::VelteDor.Shared.Protocol.Messages.SectorJumpAck();
            ____result.PlayerId = __PlayerId__;
            ____result.NewSectorId = __NewSectorId__;
            ____result.NewSectorSeed = __NewSectorSeed__;
            ____result.SpawnPosition = __SpawnPosition__;
            ____result.SpawnRotation = __SpawnRotation__;
            ____result.ServerTimeMsUtc = __ServerTimeMsUtc__;
            ____result.ServerTick = __ServerTick__;
            // Balances the DepthStep above.
            reader.Depth--;
            return ____result;
        }
    }
}
namespace VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages
{
    /// <summary>
    /// Lays out a SectorJumpRequest as three primitive elements: 0 PlayerId, 1 TargetSectorId, 2
    /// ClientTimeMsUtc.
    /// </summary>
    public sealed class SectorJumpRequestFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::VelteDor.Shared.Protocol.Messages.SectorJumpRequest>
    {
        /// <summary>
        /// All members are primitives written directly, so no resolver is fetched.
        /// </summary>
        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::VelteDor.Shared.Protocol.Messages.SectorJumpRequest value, global::MessagePack.MessagePackSerializerOptions options)
        {
            
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            // The header of 3 must match the three writes below.
            writer.WriteArrayHeader(3);
            writer.Write(value.PlayerId);
            writer.Write(value.TargetSectorId);
            // The long is written as the shortest integer form; small values take fewer than nine
            // bytes.
            writer.Write(value.ClientTimeMsUtc);
        }

        /// <summary>
        /// Reads the request by position without a resolver.
        /// </summary>
        public global::VelteDor.Shared.Protocol.Messages.SectorJumpRequest Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            // Paired with the Depth decrement before the return.
            options.Security.DepthStep(ref reader);
            // The count from the wire decides how many members are filled; the rest stay at zero.
            var length = reader.ReadArrayHeader();
            var __PlayerId__ = default(int);
            var __TargetSectorId__ = default(int);
            var __ClientTimeMsUtc__ = default(long);
            
            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        __PlayerId__ = reader.ReadInt32();
                        break;
                    case 1:
                        __TargetSectorId__ = reader.ReadInt32();
                        break;
                    case 2:
                        // Read as Int64, matching the long written at index 2.
                        __ClientTimeMsUtc__ = reader.ReadInt64();
                        break;
                    default:
                        // Extra trailing elements are skipped whole.
                        reader.Skip();
                        break;
                }
            }

            // Created once the loop finishes.
            var ____result = new global::VelteDor.Shared.Protocol.Messages.SectorJumpRequest();
            ____result.PlayerId = __PlayerId__;
            ____result.TargetSectorId = __TargetSectorId__;
            ____result.ClientTimeMsUtc = __ClientTimeMsUtc__;
            // Balances the DepthStep above.
            reader.Depth--;
            return ____result;
        }
    }
}
namespace VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages
{
    /// <summary>
    /// Lays out a SectorServiceAreasPacket as a one-element array whose only element is the list of
    /// areas.
    /// </summary>
    public sealed class SectorServiceAreasPacketFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::VelteDor.Shared.Protocol.Messages.SectorServiceAreasPacket>
    {
        /// <summary>
        /// Writes nil for a null packet; otherwise it writes a one-element array wrapping the list.
        /// </summary>
        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::VelteDor.Shared.Protocol.Messages.SectorServiceAreasPacket value, global::MessagePack.MessagePackSerializerOptions options)
        {
            
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            // The list and its elements are encoded through the resolver.
            var formatterResolver = options.Resolver;
            writer.WriteArrayHeader(1);
            // The resolver's list formatter writes the list and asks for a ServiceAreaDto
            // formatter for each item, so every area is nested one level inside this array.
            formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::VelteDor.Shared.Protocol.Messages.ServiceAreaDto>>().Serialize(ref writer, value.Areas, options);
        }

        /// <summary>
        /// Reads the packet and its nested list of areas.
        /// </summary>
        public global::VelteDor.Shared.Protocol.Messages.SectorServiceAreasPacket Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                    return null;
            }

            // This step counts one level, and each area read inside the list counts more. The
            // Security depth limit therefore applies to the whole nested structure.
            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            // A zero-length array leaves Areas null rather than an empty list.
            var length = reader.ReadArrayHeader();
            var __Areas__ = default(global::System.Collections.Generic.List<global::VelteDor.Shared.Protocol.Messages.ServiceAreaDto>);
            
            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        // The list formatter reads each area in turn, so the areas' element order
                        // is preserved.
                        __Areas__ = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::VelteDor.Shared.Protocol.Messages.ServiceAreaDto>>().Deserialize(ref reader, options);
                        break;
                    default:
                        // Elements beyond index 0 are skipped intact.
                        reader.Skip();
                        break;
                }
            }

            // Created only after the list has been fully read.
            var ____result = new global::VelteDor.Shared.Protocol.Messages.SectorServiceAreasPacket();
            ____result.Areas = __Areas__;
            // Balances the DepthStep above.
            reader.Depth--;
            return ____result;
        }
    }
}

namespace VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages
{
    /// <summary>
    /// Lays out a SectorServiceAreasRequest as a one-element array holding SectorId.
    /// </summary>
    public sealed class SectorServiceAreasRequestFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::VelteDor.Shared.Protocol.Messages.SectorServiceAreasRequest>
    {
        /// <summary>
        /// The single int member is written directly, so no resolver is fetched.
        /// </summary>
        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::VelteDor.Shared.Protocol.Messages.SectorServiceAreasRequest value, global::MessagePack.MessagePackSerializerOptions options)
        {
            
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            // A one-element array is still used so that members can be appended later without
            // breaking readers.
            writer.WriteArrayHeader(1);
            writer.Write(value.SectorId);
        }

        /// <summary>
        /// Reads the request by position.
        /// </summary>
        public global::VelteDor.Shared.Protocol.Messages.SectorServiceAreasRequest Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            // Paired with the Depth decrement before the return.
            options.Security.DepthStep(ref reader);
            // An empty array is accepted and yields SectorId 0.
            var length = reader.ReadArrayHeader();
            var __SectorId__ = default(int);
            
            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        // SectorId must fit in an int.
                        __SectorId__ = reader.ReadInt32();
                        break;
                    default:
                        // Extra trailing elements are skipped.
                        reader.Skip();
                        break;
                }
            }

            // Created after reading.
            var ____result = new global::VelteDor.Shared.Protocol.Messages.SectorServiceAreasRequest();
            ____result.SectorId = __SectorId__;
            // Balances the DepthStep above.
            reader.Depth--;
            return ____result;
        }
    }
}

namespace VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages
{
    /// <summary>
    /// Lays out a ServiceAreaDto as seven elements: 0 ServiceProviderId, 1 DisplayName, 2 to 4
    /// PosX, PosY and PosZ, 5 Radius, 6 Services. The position is stored as three separate floats
    /// rather than a nested Vec3f.
    /// </summary>
    public sealed class ServiceAreaDtoFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::VelteDor.Shared.Protocol.Messages.ServiceAreaDto>
    {
        /// <summary>
        /// Writes nil for a null area; otherwise it writes the seven-element array, with strings
        /// and the service list through the resolver.
        /// </summary>
        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::VelteDor.Shared.Protocol.Messages.ServiceAreaDto value, global::MessagePack.MessagePackSerializerOptions options)
        {
            
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            // Needed for the two strings and the service list.
            var formatterResolver = options.Resolver;
            writer.WriteArrayHeader(7);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ServiceProviderId, options);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.DisplayName, options);
            // Write(float) emits a 32-bit float, which takes five bytes per coordinate.
            writer.Write(value.PosX);
            writer.Write(value.PosY);
            writer.Write(value.PosZ);
            writer.Write(value.Radius);
            // A null Services list is left to the list formatter, and comes back as null on the
            // other side.
            formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<string>>().Serialize(ref writer, value.Services, options);
        }

        /// <summary>
        /// Reads an area by position. This is also the per-item reader used when an area list is
        /// decoded through the resolver.
        /// </summary>
        public global::VelteDor.Shared.Protocol.Messages.ServiceAreaDto Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                    return null;
            }

            // Paired with the Depth decrement before the return.
            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            // The count from the wire decides how many members are filled; a six-element array
            // leaves Services null.
            var length = reader.ReadArrayHeader();
            var __ServiceProviderId__ = default(string);
            var __DisplayName__ = default(string);
            var __PosX__ = default(float);
            var __PosY__ = default(float);
            var __PosZ__ = default(float);
            var __Radius__ = default(float);
            var __Services__ = default(global::System.Collections.Generic.List<string>);
            
            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        __ServiceProviderId__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    case 1:
                        __DisplayName__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    case 2:
                        // ReadSingle reads indices 2 to 4 in order as X, Y and Z, mirroring the
                        // three writes.
                        __PosX__ = reader.ReadSingle();
                        break;
                    case 3:
                        __PosY__ = reader.ReadSingle();
                        break;
                    case 4:
                        __PosZ__ = reader.ReadSingle();
                        break;
                    case 5:
                        __Radius__ = reader.ReadSingle();
                        break;
                    case 6:
                        // The list of service names is read with the same resolver formatter used
                        // to write it.
                        __Services__ = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<string>>().Deserialize(ref reader, options);
                        break;
                    default:
                        // Extra trailing elements are skipped whole.
                        reader.Skip();
                        break;
                }
            }

            // Built only after every element has been read.
            var ____result = new global::VelteDor.Shared.Protocol.Messages.ServiceAreaDto();
            ____result.ServiceProviderId = __ServiceProviderId__;
            ____result.DisplayName = __DisplayName__;
            ____result.PosX = __PosX__;
            ____result.PosY = __PosY__;
            ____result.PosZ = __PosZ__;
            ____result.Radius = __Radius__;
            ____result.Services = __Services__;
            // Balances the DepthStep above.
            reader.Depth--;
            return ____result;
        }
    }
}
namespace VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages
{
    /// <summary>
    /// Lays out a ServiceProviderInfo as five elements: 0 RequestId, 1 ServiceProviderId, 2
    /// DisplayName, 3 ServiceRadius, 4 Services.
    /// </summary>
    public sealed class ServiceProviderInfoFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::VelteDor.Shared.Protocol.Messages.ServiceProviderInfo>
    {
        /// <summary>
        /// Writes nil for a null info object; otherwise it writes the five-element array.
        /// </summary>
        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::VelteDor.Shared.Protocol.Messages.ServiceProviderInfo value, global::MessagePack.MessagePackSerializerOptions options)
        {
            
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            // Needed for the three strings and the list.
            var formatterResolver = options.Resolver;
            // The header of 5 must match the five writes below.
            writer.WriteArrayHeader(5);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.RequestId, options);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ServiceProviderId, options);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.DisplayName, options);
            // The radius is written as a 32-bit float at index 3.
            writer.Write(value.ServiceRadius);
            formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<string>>().Serialize(ref writer, value.Services, options);
        }

        /// <summary>
        /// Reads the info by position, defaulting missing trailing members.
        /// </summary>
        public global::VelteDor.Shared.Protocol.Messages.ServiceProviderInfo Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                    return null;
            }

            // Paired with the Depth decrement before the return.
            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            // The count from the wire decides how many members are filled.
            var length = reader.ReadArrayHeader();
            var __RequestId__ = default(string);
            var __ServiceProviderId__ = default(string);
            var __DisplayName__ = default(string);
            var __ServiceRadius__ = default(float);
            var __Services__ = default(global::System.Collections.Generic.List<string>);
            
            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        // The three leading strings are told apart only by index, so their write
                        // order here must match Serialize exactly.
                        __RequestId__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    case 1:
                        __ServiceProviderId__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    case 2:
                        __DisplayName__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    case 3:
                        // Index 3 is read as a single-precision float, matching the float written
                        // by Serialize.
                        __ServiceRadius__ = reader.ReadSingle();
                        break;
                    case 4:
                        __Services__ = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<string>>().Deserialize(ref reader, options);
                        break;
                    default:
                        // Extra elements past index 4 are skipped.
                        reader.Skip();
                        break;
                }
            }

            // Created once the loop has consumed every element.
            var ____result = new global::VelteDor.Shared.Protocol.Messages.ServiceProviderInfo();
            ____result.RequestId = __RequestId__;
            ____result.ServiceProviderId = __ServiceProviderId__;
            ____result.DisplayName = __DisplayName__;
            ____result.ServiceRadius = __ServiceRadius__;
            ____result.Services = __Services__;
            // Balances the DepthStep taken at the start of this method.
            reader.Depth--;
            return ____result;
        }
    }
}
