/*
 * Encodes and decodes the loot-box request and response packets as MessagePack positional arrays.
 * A resolver hands out one shared formatter instance for each packet type. The response formatters
 * pass their item lists to an array codec, which calls the single-stack formatter for each
 * element. Every writer emits a fixed element count, and readers consume fields in the same order,
 * so field order is the wire contract. Two readers check the header count so they can accept a
 * payload that lacks its last field.
 */
using MessagePack;
using MessagePack.Formatters;
using VelteDor.Shared.DropDestruction;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Shared.Protocol.Serialization
{
    /// <summary>
    /// Loot-box read-view packet resolver. Supplies the formatters for the
    /// loot-box request/response packets and the 3-element
    /// <see cref="LootItemStack"/> formatter they use.
    /// </summary>
    public sealed class LootBoxPacketResolver : IFormatterResolver
    {
        /// <summary>
        /// The private constructor leaves Instance as the only resolver, and it holds no state.
        /// </summary>
        private LootBoxPacketResolver() { }
        public static readonly LootBoxPacketResolver Instance = new LootBoxPacketResolver();

        /// <summary>
        /// Matches T by exact type against five packet types and casts through object, because a
        /// concrete formatter cannot convert straight to IMessagePackFormatter&lt;T&gt;. It returns
        /// null for any other type, which MessagePack reads as "not handled here".
        /// </summary>
        public IMessagePackFormatter<T> GetFormatter<T>()
        {
            if (typeof(T) == typeof(LootBoxInteractRequest)) return (IMessagePackFormatter<T>)(object)LootBoxInteractRequestFormatter.Instance;
            if (typeof(T) == typeof(LootBoxInteractResponse)) return (IMessagePackFormatter<T>)(object)LootBoxInteractResponseFormatter.Instance;
            if (typeof(T) == typeof(LootBoxContentsGetRequest)) return (IMessagePackFormatter<T>)(object)LootBoxContentsGetRequestFormatter.Instance;
            if (typeof(T) == typeof(LootBoxContentsGetResponse)) return (IMessagePackFormatter<T>)(object)LootBoxContentsGetResponseFormatter.Instance;
            if (typeof(T) == typeof(LootItemStack)) return (IMessagePackFormatter<T>)(object)LootItemStackFormatter.Instance;
            return null;
        }
    }

    /// <summary>Array-of-<see cref="LootItemStack"/> codec (nil ⇄ empty).</summary>
    internal static class LootItemStackArrayCodec
    {
        public static void Write(ref MessagePackWriter w, LootItemStack[] stacks, MessagePackSerializerOptions o)
        {
            // Null is written as nil, but Read turns nil into an empty array, so a null list comes
            // back as empty rather than null.
            if (stacks == null) { w.WriteNil(); return; }
            // The header carries the stack count, and each stack follows as its own 3-element
            // array. For example, two stacks encode as a header of 2, then two [id, units, tag]
            // arrays.
            w.WriteArrayHeader(stacks.Length);
            for (var i = 0; i < stacks.Length; i++)
                LootItemStackFormatter.Instance.Serialize(ref w, stacks[i], o);
        }
        public static LootItemStack[] Read(ref MessagePackReader r, MessagePackSerializerOptions o)
        {
            // Returns the shared empty array instance, so callers always receive a non-null array.
            if (r.TryReadNil()) return System.Array.Empty<LootItemStack>();
            var len = r.ReadArrayHeader();
            // Sized from the header just read; elements are then decoded in wire order.
            var arr = new LootItemStack[len];
            for (var i = 0; i < len; i++)
                arr[i] = LootItemStackFormatter.Instance.Deserialize(ref r, o);
            return arr;
        }
    }

    internal sealed class LootItemStackFormatter : IMessagePackFormatter<LootItemStack>
    {
        public static readonly LootItemStackFormatter Instance = new LootItemStackFormatter();

        public void Serialize(ref MessagePackWriter w, LootItemStack v, MessagePackSerializerOptions o)
        {
            // Layout is [DefinitionId, Units, MetaTag]. A null MetaTag goes out as an empty
            // string, so this writer never emits nil for the tag.
            w.WriteArrayHeader(3);
            w.Write(v.DefinitionId);
            w.Write(v.Units);
            w.Write(v.MetaTag ?? string.Empty);
        }

        public LootItemStack Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
        {
            // The header count is not checked, and exactly three fields are read in write order.
            r.ReadArrayHeader();
            return new LootItemStack
            {
                DefinitionId = r.ReadInt32(),
                Units = r.ReadInt32(),
                MetaTag = r.ReadString() ?? string.Empty,
            };
        }
    }

    internal sealed class LootBoxInteractRequestFormatter : IMessagePackFormatter<LootBoxInteractRequest>
    {
        public static readonly LootBoxInteractRequestFormatter Instance = new LootBoxInteractRequestFormatter();

        public void Serialize(ref MessagePackWriter w, LootBoxInteractRequest v, MessagePackSerializerOptions o)
        {
            // StackIndex is placed last, which lets the reader stop after four fields when the
            // header count is 4.
            w.WriteArrayHeader(5);
            w.Write(v.RequestId);
            w.Write(v.LootBoxEntityId);
            w.Write(v.LootAll);
            w.Write(v.DefinitionId);
            w.Write(v.StackIndex);
        }

        public LootBoxInteractRequest Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
        {
            // The count decides whether StackIndex is present. A header of 4 leaves it at 0, and a
            // header of 5 reads it.
            var count = r.ReadArrayHeader();
            var req = new LootBoxInteractRequest
            {
                RequestId = r.ReadUInt32(),
                LootBoxEntityId = r.ReadInt32(),
                LootAll = r.ReadBoolean(),
                DefinitionId = r.ReadInt32(),
            };
            // Tolerate the older 4-element variant (no StackIndex) — StackIndex
            // is then left unset (0).
            if (count > 4) req.StackIndex = r.ReadInt32();
            return req;
        }
    }

    internal sealed class LootBoxInteractResponseFormatter : IMessagePackFormatter<LootBoxInteractResponse>
    {
        public static readonly LootBoxInteractResponseFormatter Instance = new LootBoxInteractResponseFormatter();

        public void Serialize(ref MessagePackWriter w, LootBoxInteractResponse v, MessagePackSerializerOptions o)
        {
            // Error is written as an empty string when null, and both stack lists go through the
            // array codec, so each list is either nil or a counted array.
            w.WriteArrayHeader(6);
            w.Write(v.RequestId);
            w.Write(v.Success);
            w.Write(v.Error ?? string.Empty);
            w.Write(v.LootBoxEntityId);
            LootItemStackArrayCodec.Write(ref w, v.LootedStacks, o);
            LootItemStackArrayCodec.Write(ref w, v.RemainingStacks, o);
        }

        public LootBoxInteractResponse Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
        {
            // The count decides whether the sixth field is read. With a header of 5, decoding
            // stops after LootedStacks.
            var count = r.ReadArrayHeader();
            var res = new LootBoxInteractResponse
            {
                RequestId = r.ReadUInt32(),
                Success = r.ReadBoolean(),
                Error = r.ReadString() ?? string.Empty,
                LootBoxEntityId = r.ReadInt32(),
                LootedStacks = LootItemStackArrayCodec.Read(ref r, o),
            };
            // Older payloads omit RemainingStacks — tolerate.
            if (count > 5) res.RemainingStacks = LootItemStackArrayCodec.Read(ref r, o);
            return res;
        }
    }

    internal sealed class LootBoxContentsGetRequestFormatter : IMessagePackFormatter<LootBoxContentsGetRequest>
    {
        public static readonly LootBoxContentsGetRequestFormatter Instance = new LootBoxContentsGetRequestFormatter();

        public void Serialize(ref MessagePackWriter w, LootBoxContentsGetRequest v, MessagePackSerializerOptions o)
        {
            // Two fields: the request id followed by the target loot-box entity id.
            w.WriteArrayHeader(2);
            w.Write(v.RequestId);
            w.Write(v.LootBoxEntityId);
        }

        public LootBoxContentsGetRequest Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
        {
            // The header count is ignored, and both fields are always read.
            r.ReadArrayHeader();
            return new LootBoxContentsGetRequest
            {
                RequestId = r.ReadUInt32(),
                LootBoxEntityId = r.ReadInt32(),
            };
        }
    }

    internal sealed class LootBoxContentsGetResponseFormatter : IMessagePackFormatter<LootBoxContentsGetResponse>
    {
        public static readonly LootBoxContentsGetResponseFormatter Instance = new LootBoxContentsGetResponseFormatter();

        public void Serialize(ref MessagePackWriter w, LootBoxContentsGetResponse v, MessagePackSerializerOptions o)
        {
            // Uses the same first four fields as the interact response, with a single Contents
            // list as the fifth field.
            w.WriteArrayHeader(5);
            w.Write(v.RequestId);
            w.Write(v.Success);
            w.Write(v.Error ?? string.Empty);
            w.Write(v.LootBoxEntityId);
            LootItemStackArrayCodec.Write(ref w, v.Contents, o);
        }

        public LootBoxContentsGetResponse Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
        {
            // No count check here, so unlike the interact response every one of the five fields
            // must be present.
            r.ReadArrayHeader();
            return new LootBoxContentsGetResponse
            {
                RequestId = r.ReadUInt32(),
                Success = r.ReadBoolean(),
                Error = r.ReadString() ?? string.Empty,
                LootBoxEntityId = r.ReadInt32(),
                Contents = LootItemStackArrayCodec.Read(ref r, o),
            };
        }
    }

}
