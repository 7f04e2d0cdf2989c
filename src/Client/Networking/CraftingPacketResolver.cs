/*
 * Writes and reads six crafting messages for MessagePack as plain arrays whose elements sit in Key
 * order. Each Serialize writes a fixed-length array header and then exactly that many elements;
 * null strings become empty strings. Each Deserialize reads the header count and walks it by
 * position. A shorter array leaves the message's defaults in place, and extra trailing elements
 * are skipped, so sender and receiver may differ by appended fields. ResearchStartResponse embeds
 * the crafting state by calling the state formatter directly. CraftingPacketResolver hands out the
 * stateless formatter singletons by exact type.
 */
using System.Collections.Generic;
using MessagePack;
using MessagePack.Formatters;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Client.Networking
{
    /// <summary>
    /// One-element array holding the request id. Null is sent as an empty string.
    /// </summary>
    internal sealed class CraftingStateRequestFormatter : IMessagePackFormatter<CraftingStateRequest>
    {
        public void Serialize(ref MessagePackWriter w, CraftingStateRequest v, MessagePackSerializerOptions o)
        {
            // The header count must equal the number of writes that follow, or every reader of the
            // surrounding stream loses alignment.
            w.WriteArrayHeader(1);
            w.Write(v.RequestId ?? string.Empty);
        }

        public CraftingStateRequest Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
        {
            // Cases are matched against the running index rather than a fixed count, so an empty
            // array yields a request whose RequestId is left at the class default.
            int arrayCount = r.ReadArrayHeader();
            CraftingStateRequest result = new CraftingStateRequest();
            for (int i = 0; i < arrayCount; i++)
            {
                switch (i)
                {
                    case 0: result.RequestId = r.ReadString(); break;
                    // Skip consumes one whole element, including any nested array or map, which
                    // keeps later positions aligned.
                    default: r.Skip(); break;
                }
            }
            return result;
        }

        /// <summary>
        /// The formatter has no fields, so one shared instance serves every call and thread.
        /// </summary>
        public static readonly CraftingStateRequestFormatter Instance = new CraftingStateRequestFormatter();
    }

    /// <summary>
    /// Field order on the wire follows the Key attributes: 0 ServerTimeMsUtc, 1 unlocked module ids,
    /// 2 active research module id, 3 research completion time, 4 ErrorMessage. A null state (only
    /// possible inside ResearchStartResponse) is written as nil.
    /// </summary>
    internal sealed class CraftingStatePacketFormatter : IMessagePackFormatter<CraftingStatePacket>
    {
        public void Serialize(ref MessagePackWriter w, CraftingStatePacket v, MessagePackSerializerOptions o)
        {
            // This is the one formatter here that accepts null, because ResearchStartResponse may
            // carry no state.
            if (v == null)
            {
                w.WriteNil();
                return;
            }
            w.WriteArrayHeader(5);
            w.Write(v.ServerTimeMsUtc);
            var ids = v.UnlockedModuleDefinitionIds;
            // A null id list is written as an empty array, not nil, so a reader of this writer
            // always finds an array header at position 1.
            w.WriteArrayHeader(ids?.Count ?? 0);
            if (ids != null)
            {
                // Each id goes out with the compact integer encoding, which ReadInt32 reads back.
                foreach (int id in ids) w.Write(id);
            }
            w.Write(v.ActiveResearchModuleDefinitionId);
            w.Write(v.ActiveResearchCompletionMsUtc);
            w.Write(v.ErrorMessage ?? string.Empty);
        }

        public CraftingStatePacket Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
        {
            // TryReadNil advances only when the next token is nil, so a present state is left to
            // ReadArrayHeader.
            if (r.TryReadNil()) return null;
            int arrayCount = r.ReadArrayHeader();
            CraftingStatePacket result = new CraftingStatePacket();
            for (int i = 0; i < arrayCount; i++)
            {
                switch (i)
                {
                    case 0: result.ServerTimeMsUtc = r.ReadInt64(); break;
                    case 1:
                        // A new list replaces whatever default the packet was constructed with, so
                        // ids are never appended to stale contents.
                        var ids = new List<int>();
                        // A nil list is read as empty, matching the packet's non-null default.
                        if (!r.TryReadNil())
                        {
                            int count = r.ReadArrayHeader();
                            // For example, a header of 3 followed by 7, 12, 40 produces the list
                            // [7, 12, 40].
                            for (int n = 0; n < count; n++) ids.Add(r.ReadInt32());
                        }
                        result.UnlockedModuleDefinitionIds = ids;
                        break;
                    case 2: result.ActiveResearchModuleDefinitionId = r.ReadInt32(); break;
                    case 3: result.ActiveResearchCompletionMsUtc = r.ReadInt64(); break;
                    case 4: result.ErrorMessage = r.ReadString(); break;
                    default: r.Skip(); break;
                }
            }
            return result;
        }

        public static readonly CraftingStatePacketFormatter Instance = new CraftingStatePacketFormatter();
    }

    /// <summary>
    /// Three-element array: request id, stack instance id, service provider id.
    /// </summary>
    internal sealed class ResearchStartRequestFormatter : IMessagePackFormatter<ResearchStartRequest>
    {
        public void Serialize(ref MessagePackWriter w, ResearchStartRequest v, MessagePackSerializerOptions o)
        {
            // Every string is written even when empty, so the receiver always finds three
            // elements.
            w.WriteArrayHeader(3);
            w.Write(v.RequestId ?? string.Empty);
            w.Write(v.StackInstanceId ?? string.Empty);
            w.Write(v.ServiceProviderId ?? string.Empty);
        }

        public ResearchStartRequest Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
        {
            int arrayCount = r.ReadArrayHeader();
            ResearchStartRequest result = new ResearchStartRequest();
            for (int i = 0; i < arrayCount; i++)
            {
                switch (i)
                {
                    case 0: result.RequestId = r.ReadString(); break;
                    case 1: result.StackInstanceId = r.ReadString(); break;
                    case 2: result.ServiceProviderId = r.ReadString(); break;
                    default: r.Skip(); break;
                }
            }
            return result;
        }

        public static readonly ResearchStartRequestFormatter Instance = new ResearchStartRequestFormatter();
    }

    /// <summary>
    /// Four-element array: Success, request id, error message, then the crafting state in the
    /// layout of CraftingStatePacketFormatter.
    /// </summary>
    internal sealed class ResearchStartResponseFormatter : IMessagePackFormatter<ResearchStartResponse>
    {
        public void Serialize(ref MessagePackWriter w, ResearchStartResponse v, MessagePackSerializerOptions o)
        {
            w.WriteArrayHeader(4);
            w.Write(v.Success);
            w.Write(v.RequestId ?? string.Empty);
            w.Write(v.ErrorMessage ?? string.Empty);
            // The state is nested as a single element: either a five-element array or nil, which
            // keeps the outer count at 4 in both cases.
            CraftingStatePacketFormatter.Instance.Serialize(ref w, v.State, o);
        }

        public ResearchStartResponse Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
        {
            // A sender that stops after the error message gives a header of 3, so case 3 never
            // runs and State keeps its constructed value.
            int arrayCount = r.ReadArrayHeader();
            ResearchStartResponse result = new ResearchStartResponse();
            for (int i = 0; i < arrayCount; i++)
            {
                switch (i)
                {
                    case 0: result.Success = r.ReadBoolean(); break;
                    case 1: result.RequestId = r.ReadString(); break;
                    case 2: result.ErrorMessage = r.ReadString(); break;
                    // The nested call reads the whole sub-array or the nil, leaving the reader at
                    // the next outer element.
                    case 3: result.State = CraftingStatePacketFormatter.Instance.Deserialize(ref r, o); break;
                    default: r.Skip(); break;
                }
            }
            return result;
        }

        public static readonly ResearchStartResponseFormatter Instance = new ResearchStartResponseFormatter();
    }

    /// <summary>
    /// Four-element array: request id, module definition id, service provider id, scale index.
    /// </summary>
    internal sealed class CraftModuleRequestFormatter : IMessagePackFormatter<CraftModuleRequest>
    {
        public void Serialize(ref MessagePackWriter w, CraftModuleRequest v, MessagePackSerializerOptions o)
        {
            // ModuleDefinitionId and ScaleIndex are integers between strings, so the order here
            // must match cases 1 and 3 of Deserialize.
            w.WriteArrayHeader(4);
            w.Write(v.RequestId ?? string.Empty);
            w.Write(v.ModuleDefinitionId);
            w.Write(v.ServiceProviderId ?? string.Empty);
            w.Write(v.ScaleIndex);
        }

        /// <summary>
        /// A sender that leaves out the scale index keeps the packet's default of 1.
        /// </summary>
        public CraftModuleRequest Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
        {
            int arrayCount = r.ReadArrayHeader();
            CraftModuleRequest result = new CraftModuleRequest();
            for (int i = 0; i < arrayCount; i++)
            {
                switch (i)
                {
                    case 0: result.RequestId = r.ReadString(); break;
                    case 1: result.ModuleDefinitionId = r.ReadInt32(); break;
                    case 2: result.ServiceProviderId = r.ReadString(); break;
                    // Any integer on the wire is taken as is, with no range check.
                    case 3: result.ScaleIndex = r.ReadInt32(); break;
                    default: r.Skip(); break;
                }
            }
            return result;
        }

        public static readonly CraftModuleRequestFormatter Instance = new CraftModuleRequestFormatter();
    }

    /// <summary>
    /// Three-element array: Success, request id, error message.
    /// </summary>
    internal sealed class CraftModuleResponseFormatter : IMessagePackFormatter<CraftModuleResponse>
    {
        public void Serialize(ref MessagePackWriter w, CraftModuleResponse v, MessagePackSerializerOptions o)
        {
            // Unlike the research response, no state is appended, so the array has three elements.
            w.WriteArrayHeader(3);
            w.Write(v.Success);
            w.Write(v.RequestId ?? string.Empty);
            w.Write(v.ErrorMessage ?? string.Empty);
        }

        public CraftModuleResponse Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
        {
            int arrayCount = r.ReadArrayHeader();
            CraftModuleResponse result = new CraftModuleResponse();
            for (int i = 0; i < arrayCount; i++)
            {
                switch (i)
                {
                    // Reading uses positions, not names, so swapping Success and RequestId on
                    // either side would fail on the type check of ReadBoolean.
                    case 0: result.Success = r.ReadBoolean(); break;
                    case 1: result.RequestId = r.ReadString(); break;
                    case 2: result.ErrorMessage = r.ReadString(); break;
                    default: r.Skip(); break;
                }
            }
            return result;
        }

        public static readonly CraftModuleResponseFormatter Instance = new CraftModuleResponseFormatter();
    }

    /// <summary>
    /// Maps the crafting messages (ids 371-376) to their formatter singletons, in the Key layout of
    /// the message classes. Any other type returns null so that a composite resolver can fall
    /// through to the next resolver.
    /// </summary>
    public sealed class CraftingPacketResolver : IFormatterResolver
    {
        /// <summary>
        /// The private constructor leaves Instance as the only way to obtain a resolver.
        /// </summary>
        private CraftingPacketResolver() { }

        /// <summary>
        /// The types are compared for exact equality, so a subclass of a message type gets no
        /// formatter here. The cast goes through object because the compiler cannot convert a
        /// concrete formatter to IMessagePackFormatter&lt;T&gt; for an open T.
        /// </summary>
        public IMessagePackFormatter<T> GetFormatter<T>()
        {
            if (typeof(T) == typeof(CraftingStateRequest)) return (IMessagePackFormatter<T>)(object)CraftingStateRequestFormatter.Instance;
            if (typeof(T) == typeof(CraftingStatePacket)) return (IMessagePackFormatter<T>)(object)CraftingStatePacketFormatter.Instance;
            if (typeof(T) == typeof(ResearchStartRequest)) return (IMessagePackFormatter<T>)(object)ResearchStartRequestFormatter.Instance;
            if (typeof(T) == typeof(ResearchStartResponse)) return (IMessagePackFormatter<T>)(object)ResearchStartResponseFormatter.Instance;
            if (typeof(T) == typeof(CraftModuleRequest)) return (IMessagePackFormatter<T>)(object)CraftModuleRequestFormatter.Instance;
            if (typeof(T) == typeof(CraftModuleResponse)) return (IMessagePackFormatter<T>)(object)CraftModuleResponseFormatter.Instance;
            // A null result tells a composite resolver to ask its next resolver. Used on its own,
            // this resolver gives no formatter for any other type.
            return null;
        }

        /// <summary>
        /// The instance is created once when the class is first used; register this one object with
        /// the composite resolver.
        /// </summary>
        public static readonly CraftingPacketResolver Instance = new CraftingPacketResolver();
    }
}
