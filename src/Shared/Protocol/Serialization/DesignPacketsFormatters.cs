/*
 * Converts design-sharing, feed-voting and GM cheat-flag packets to and from MessagePack by hand.
 * Each packet is written as an array whose elements are its fields in a fixed order, and the
 * matching Deserialize reads them back in that same order without checking the header count. The
 * two methods of each formatter must therefore change together. The GM cheat formatters are
 * private and reached only through a resolver that maps packet types to them. Every formatter
 * holds no state and is shared through a static Instance field.
 */
using System.Collections.Generic;
using MessagePack;
using MessagePack.Formatters;
using VelteDor.Shared.Protocol.Messages;

// Hand-written MessagePack formatters for the design feed / voting packets.

namespace VelteDor.Shared.Protocol.Serialization
{
    /// <summary>
    /// Resolver for the GM cheat-flag get/set packets.
    /// </summary>
    public sealed class GmCheatsPacketResolver : IFormatterResolver
    {
        /// <summary>
        /// Single shared resolver. The constructor is private, so callers go through this field,
        /// and the resolver keeps no state of its own.
        /// </summary>
        public static readonly GmCheatsPacketResolver Instance = new GmCheatsPacketResolver();

        private GmCheatsPacketResolver()
        {
        }

        /// <summary>
        /// Picks a formatter by comparing T against each of the three cheat packet types. The
        /// double cast through object is needed because the compiler cannot convert a concrete
        /// formatter to IMessagePackFormatter&lt;T&gt; directly, and the typeof check beforehand
        /// guarantees the cast succeeds. Any other T yields null, which MessagePack's composite
        /// resolvers take as "not handled here" before trying the next resolver.
        /// </summary>
        public IMessagePackFormatter<T> GetFormatter<T>()
        {
            if (typeof(T) == typeof(GmCheatsGetRequest)) return (IMessagePackFormatter<T>)(object)GmCheatsGetRequestFormatter.Instance;
            if (typeof(T) == typeof(GmCheatsSetRequest)) return (IMessagePackFormatter<T>)(object)GmCheatsSetRequestFormatter.Instance;
            if (typeof(T) == typeof(GmCheatsResponse)) return (IMessagePackFormatter<T>)(object)GmCheatsResponseFormatter.Instance;
            return null;
        }

        private sealed class GmCheatsGetRequestFormatter : IMessagePackFormatter<GmCheatsGetRequest>
        {
            public static readonly GmCheatsGetRequestFormatter Instance = new GmCheatsGetRequestFormatter();
            /// <summary>
            /// The get request has no fields but is still written as an empty array. This gives
            /// Deserialize a header to consume and keeps the reader positioned at the start of
            /// whatever follows.
            /// </summary>
            public void Serialize(ref MessagePackWriter w, GmCheatsGetRequest v, MessagePackSerializerOptions o) => w.WriteArrayHeader(0);
            public GmCheatsGetRequest Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o) { r.ReadArrayHeader(); return new GmCheatsGetRequest(); }
        }

        private sealed class GmCheatsSetRequestFormatter : IMessagePackFormatter<GmCheatsSetRequest>
        {
            public static readonly GmCheatsSetRequestFormatter Instance = new GmCheatsSetRequestFormatter();
            public void Serialize(ref MessagePackWriter w, GmCheatsSetRequest v, MessagePackSerializerOptions o)
            {
                w.WriteArrayHeader(1);
                // The flags enum travels as its int value. Deserialize casts the int straight back
                // without checking it against defined flags, so unknown bits survive the round
                // trip as set bits.
                w.Write((int)v.EnabledFlags);
            }
            public GmCheatsSetRequest Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
            {
                r.ReadArrayHeader();
                return new GmCheatsSetRequest { EnabledFlags = (GmCheatFlags)r.ReadInt32() };
            }
        }

        private sealed class GmCheatsResponseFormatter : IMessagePackFormatter<GmCheatsResponse>
        {
            public static readonly GmCheatsResponseFormatter Instance = new GmCheatsResponseFormatter();
            public void Serialize(ref MessagePackWriter w, GmCheatsResponse v, MessagePackSerializerOptions o)
            {
                // Three fields in order: flags, denied flag, error text. A null Error is written
                // as an empty string, so this field is never nil on the wire and a null Error
                // comes back as "".
                w.WriteArrayHeader(3);
                w.Write((int)v.EnabledFlags);
                w.Write(v.Denied);
                w.Write(v.Error ?? string.Empty);
            }
            public GmCheatsResponse Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
            {
                r.ReadArrayHeader();
                // Object initializers evaluate in textual order, so the reads run flags, Denied,
                // Error, matching the order Serialize wrote them. Reordering these assignments
                // would misread the stream.
                return new GmCheatsResponse { EnabledFlags = (GmCheatFlags)r.ReadInt32(), Denied = r.ReadBoolean(), Error = r.ReadString() };
            }
        }
    }

    public sealed class GetPlayerDesignsResponseFormatter : IMessagePackFormatter<GetPlayerDesignsResponsePacket>
    {
        public static readonly GetPlayerDesignsResponseFormatter Instance = new GetPlayerDesignsResponseFormatter();

        public void Serialize(ref MessagePackWriter writer, GetPlayerDesignsResponsePacket value, MessagePackSerializerOptions options)
        {
            // Outer two-element array: the design list, then the error string.
            writer.WriteArrayHeader(2);
            var designs = value.Designs;
            // A null list and an empty list both produce a zero-length array, so the reader always
            // gets a list back. For example, null Designs with null Error is written as [[], ""],
            // and Deserialize returns an empty list with Error set to "".
            if (designs == null || designs.Count == 0)
            {
                writer.WriteArrayHeader(0);
            }
            else
            {
                writer.WriteArrayHeader(designs.Count);
                foreach (var item in designs)
                {
                    // Each record is its own five-element array ordered Id, Name, DnaString,
                    // Comment, IsPublic. Deserialize reads the same order, so any new field must
                    // be added at the same position on both sides and the header count raised to
                    // match.
                    writer.WriteArrayHeader(5);
                    writer.Write(item.Id);
                    writer.Write(item.Name);
                    writer.Write(item.DnaString);
                    writer.Write(item.Comment);
                    writer.Write(item.IsPublic);
                }
            }
            writer.Write(value.Error ?? string.Empty);
        }

        public GetPlayerDesignsResponsePacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            // The outer header is read only to move past it. The layout of two elements is assumed
            // rather than taken from the count.
            reader.ReadArrayHeader();
            int count = reader.ReadArrayHeader();
            // Pre-sizes the list to the record count read from the inner header. That count also
            // drives the loop, so a count of zero skips straight to the error string.
            var designs = new List<PlayerDesignRecord>(count);
            for (int i = 0; i < count; i++)
            {
                // Each record's own header is consumed, but its count is not used; exactly five
                // fields are read.
                reader.ReadArrayHeader();
                designs.Add(new PlayerDesignRecord
                {
                    Id = reader.ReadInt32(),
                    Name = reader.ReadString(),
                    DnaString = reader.ReadString(),
                    Comment = reader.ReadString(),
                    IsPublic = reader.ReadBoolean()
                });
            }
            var result = new GetPlayerDesignsResponsePacket { Designs = designs };
            // The error string follows the last record on the wire, so it must be read only after
            // the loop has consumed every record.
            result.Error = reader.ReadString();
            return result;
        }
    }

    public sealed class SavePlayerDesignRequestFormatter : IMessagePackFormatter<SavePlayerDesignRequestPacket>
    {
        public static readonly SavePlayerDesignRequestFormatter Instance = new SavePlayerDesignRequestFormatter();

        public void Serialize(ref MessagePackWriter writer, SavePlayerDesignRequestPacket value, MessagePackSerializerOptions options)
        {
            // Same five fields, in the same order, as a record inside the player-designs list.
            // Here they sit at the top level, with no list wrapper and no error string.
            writer.WriteArrayHeader(5);
            writer.Write(value.Id);
            writer.Write(value.Name);
            writer.Write(value.DnaString);
            writer.Write(value.Comment);
            writer.Write(value.IsPublic);
        }

        public SavePlayerDesignRequestPacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            reader.ReadArrayHeader();
            return new SavePlayerDesignRequestPacket
            {
                Id = reader.ReadInt32(),
                Name = reader.ReadString(),
                DnaString = reader.ReadString(),
                Comment = reader.ReadString(),
                IsPublic = reader.ReadBoolean()
            };
        }
    }

    public sealed class SavePlayerDesignResponseFormatter : IMessagePackFormatter<SavePlayerDesignResponsePacket>
    {
        public static readonly SavePlayerDesignResponseFormatter Instance = new SavePlayerDesignResponseFormatter();

        public void Serialize(ref MessagePackWriter writer, SavePlayerDesignResponsePacket value, MessagePackSerializerOptions options)
        {
            // Success, saved id, then error text. The id is written whatever Success holds, so the
            // reader always finds exactly three elements.
            writer.WriteArrayHeader(3);
            writer.Write(value.Success);
            writer.Write(value.SavedId);
            writer.Write(value.Error ?? string.Empty);
        }

        public SavePlayerDesignResponsePacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            // Reads Success as a boolean and SavedId as a 32-bit int, in the order they were
            // written.
            reader.ReadArrayHeader();
            return new SavePlayerDesignResponsePacket
            {
                Success = reader.ReadBoolean(),
                SavedId = reader.ReadInt32(),
                Error = reader.ReadString()
            };
        }
    }

    public sealed class DeletePlayerDesignRequestFormatter : IMessagePackFormatter<DeletePlayerDesignRequestPacket>
    {
        public static readonly DeletePlayerDesignRequestFormatter Instance = new DeletePlayerDesignRequestFormatter();

        public void Serialize(ref MessagePackWriter writer, DeletePlayerDesignRequestPacket value, MessagePackSerializerOptions options)
        {
            // A one-element array carrying only the id of the design to delete.
            writer.WriteArrayHeader(1);
            writer.Write(value.Id);
        }

        public DeletePlayerDesignRequestPacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            reader.ReadArrayHeader();
            return new DeletePlayerDesignRequestPacket { Id = reader.ReadInt32() };
        }
    }

    public sealed class DeletePlayerDesignResponseFormatter : IMessagePackFormatter<DeletePlayerDesignResponsePacket>
    {
        public static readonly DeletePlayerDesignResponseFormatter Instance = new DeletePlayerDesignResponseFormatter();

        public void Serialize(ref MessagePackWriter writer, DeletePlayerDesignResponsePacket value, MessagePackSerializerOptions options)
        {
            // Two-element reply: success flag, then error text, with null written as an empty
            // string.
            writer.WriteArrayHeader(2);
            writer.Write(value.Success);
            writer.Write(value.Error ?? string.Empty);
        }

        public DeletePlayerDesignResponsePacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            reader.ReadArrayHeader();
            return new DeletePlayerDesignResponsePacket { Success = reader.ReadBoolean(), Error = reader.ReadString() };
        }
    }

    public sealed class VoteDesignRequestFormatter : IMessagePackFormatter<VoteDesignRequestPacket>
    {
        public static readonly VoteDesignRequestFormatter Instance = new VoteDesignRequestFormatter();

        public void Serialize(ref MessagePackWriter writer, VoteDesignRequestPacket value, MessagePackSerializerOptions options)
        {
            // Post id first, then the vote value, both read back as Int32. The vote value is
            // passed through as-is, with no range applied here.
            writer.WriteArrayHeader(2);
            writer.Write(value.PostId);
            writer.Write(value.VoteValue);
        }

        public VoteDesignRequestPacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            reader.ReadArrayHeader();
            return new VoteDesignRequestPacket { PostId = reader.ReadInt32(), VoteValue = reader.ReadInt32() };
        }
    }

    public sealed class VoteDesignResponseFormatter : IMessagePackFormatter<VoteDesignResponsePacket>
    {
        public static readonly VoteDesignResponseFormatter Instance = new VoteDesignResponseFormatter();

        public void Serialize(ref MessagePackWriter writer, VoteDesignResponsePacket value, MessagePackSerializerOptions options)
        {
            // Success, NewScore, then Error, always three elements. Deserialize reads NewScore as
            // a 32-bit int, so the written value has to fit that type.
            writer.WriteArrayHeader(3);
            writer.Write(value.Success);
            writer.Write(value.NewScore);
            writer.Write(value.Error ?? string.Empty);
        }

        public VoteDesignResponsePacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            reader.ReadArrayHeader();
            return new VoteDesignResponsePacket
            {
                Success = reader.ReadBoolean(),
                NewScore = reader.ReadInt32(),
                Error = reader.ReadString()
            };
        }
    }

    public sealed class SaveFeedDesignRequestFormatter : IMessagePackFormatter<SaveFeedDesignRequestPacket>
    {
        public static readonly SaveFeedDesignRequestFormatter Instance = new SaveFeedDesignRequestFormatter();

        public void Serialize(ref MessagePackWriter writer, SaveFeedDesignRequestPacket value, MessagePackSerializerOptions options)
        {
            // Only the feed post id is sent, as a single-element array.
            writer.WriteArrayHeader(1);
            writer.Write(value.PostId);
        }

        public SaveFeedDesignRequestPacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            reader.ReadArrayHeader();
            return new SaveFeedDesignRequestPacket { PostId = reader.ReadInt32() };
        }
    }

    public sealed class SaveFeedDesignResponseFormatter : IMessagePackFormatter<SaveFeedDesignResponsePacket>
    {
        public static readonly SaveFeedDesignResponseFormatter Instance = new SaveFeedDesignResponseFormatter();

        public void Serialize(ref MessagePackWriter writer, SaveFeedDesignResponsePacket value, MessagePackSerializerOptions options)
        {
            // Two-element reply matching the delete response: success flag, then error text that
            // is never nil.
            writer.WriteArrayHeader(2);
            writer.Write(value.Success);
            writer.Write(value.Error ?? string.Empty);
        }

        public SaveFeedDesignResponsePacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            reader.ReadArrayHeader();
            return new SaveFeedDesignResponsePacket { Success = reader.ReadBoolean(), Error = reader.ReadString() };
        }
    }

    public sealed class GetSavedDesignsRequestFormatter : IMessagePackFormatter<GetSavedDesignsRequestPacket>
    {
        public static readonly GetSavedDesignsRequestFormatter Instance = new GetSavedDesignsRequestFormatter();

        public void Serialize(ref MessagePackWriter writer, GetSavedDesignsRequestPacket value, MessagePackSerializerOptions options)
        {
            // No fields, but an empty array is still written so framing matches every other packet
            // and Deserialize has a header to read.
            writer.WriteArrayHeader(0);
        }

        public GetSavedDesignsRequestPacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            reader.ReadArrayHeader();
            return new GetSavedDesignsRequestPacket();
        }
    }

    public sealed class GetSavedDesignsResponseFormatter : IMessagePackFormatter<GetSavedDesignsResponsePacket>
    {
        public static readonly GetSavedDesignsResponseFormatter Instance = new GetSavedDesignsResponseFormatter();

        public void Serialize(ref MessagePackWriter writer, GetSavedDesignsResponsePacket value, MessagePackSerializerOptions options)
        {
            // Same shape as the player-designs response: an entry list followed by the error
            // string.
            writer.WriteArrayHeader(2);
            var entries = value.Entries;
            // Null and empty entry lists are both written as [], so Deserialize always produces a
            // non-null Entries list.
            if (entries == null || entries.Count == 0)
            {
                writer.WriteArrayHeader(0);
            }
            else
            {
                writer.WriteArrayHeader(entries.Count);
                foreach (var item in entries)
                {
                    // Six fields per entry, ordered Id, AuthorName, DesignName, DnaString,
                    // ModuleCount, WeeklyAwards. Id and the two counts are read back as Int32 and
                    // the rest as strings, in exactly this order.
                    writer.WriteArrayHeader(6);
                    writer.Write(item.Id);
                    writer.Write(item.AuthorName);
                    writer.Write(item.DesignName);
                    writer.Write(item.DnaString);
                    writer.Write(item.ModuleCount);
                    writer.Write(item.WeeklyAwards);
                }
            }
            writer.Write(value.Error ?? string.Empty);
        }

        public GetSavedDesignsResponsePacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            reader.ReadArrayHeader();
            // The inner header's count sets both the list capacity and the number of loop passes.
            // Each entry's own header is consumed without using its count.
            int count = reader.ReadArrayHeader();
            var entries = new List<DesignFeedEntry>(count);
            for (int i = 0; i < count; i++)
            {
                reader.ReadArrayHeader();
                entries.Add(new DesignFeedEntry
                {
                    Id = reader.ReadInt32(),
                    AuthorName = reader.ReadString(),
                    DesignName = reader.ReadString(),
                    DnaString = reader.ReadString(),
                    ModuleCount = reader.ReadInt32(),
                    WeeklyAwards = reader.ReadInt32()
                });
            }
            var result = new GetSavedDesignsResponsePacket { Entries = entries };
            // Error is read last because it follows every entry on the wire. Reading it before the
            // loop would take the first entry's header instead.
            result.Error = reader.ReadString();
            return result;
        }
    }
}
