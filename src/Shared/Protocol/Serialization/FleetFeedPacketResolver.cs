/*
 * Converts the design feed packets (design submission, feed paging, player designs, saved designs
 * and voting) between objects and MessagePack arrays. GetFormatter matches the requested type
 * against each request and response packet type in turn and returns that formatter's singleton, or
 * null when none matches. Each formatter writes its fields by position and reads them back in the
 * same order. The feed response nests arrays: a list of six-field entries, then an error string,
 * then a list of voted post ids, with null lists written as empty ones.
 */
using MessagePack;
using MessagePack.Formatters;
using System.Collections.Generic;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Shared.Protocol.Serialization
{
    /// <summary>
    /// MessagePack resolver for design feed packets.
    /// </summary>
    public sealed class FleetFeedPacketResolver : IFormatterResolver
    {
        /// <summary>
        /// The private constructor below makes this field the only instance.
        /// </summary>
        public static readonly FleetFeedPacketResolver Instance = new FleetFeedPacketResolver();
        private FleetFeedPacketResolver() { }
        /// <summary>
        /// Sixteen packet types, eight request and response pairs, are checked in order. The cast
        /// through object turns the concrete formatter into IMessagePackFormatter&lt;T&gt;, which
        /// is valid because T matched its packet type.
        /// </summary>
        public IMessagePackFormatter<T>? GetFormatter<T>()
        {
            if (typeof(T) == typeof(SubmitDesignRequestPacket))
                return (IMessagePackFormatter<T>)(object)SubmitDesignRequestFormatter.Instance;
            if (typeof(T) == typeof(SubmitDesignResponsePacket))
                return (IMessagePackFormatter<T>)(object)SubmitDesignResponseFormatter.Instance;
            if (typeof(T) == typeof(GetDesignFeedRequestPacket))
                return (IMessagePackFormatter<T>)(object)GetDesignFeedRequestFormatter.Instance;
            if (typeof(T) == typeof(GetDesignFeedResponsePacket))
                return (IMessagePackFormatter<T>)(object)GetDesignFeedResponseFormatter.Instance;
            if (typeof(T) == typeof(GetPlayerDesignsRequestPacket))
                return (IMessagePackFormatter<T>)(object)GetPlayerDesignsRequestFormatter.Instance;
            if (typeof(T) == typeof(GetPlayerDesignsResponsePacket))
                return (IMessagePackFormatter<T>)(object)GetPlayerDesignsResponseFormatter.Instance;
            if (typeof(T) == typeof(SavePlayerDesignRequestPacket))
                return (IMessagePackFormatter<T>)(object)SavePlayerDesignRequestFormatter.Instance;
            if (typeof(T) == typeof(SavePlayerDesignResponsePacket))
                return (IMessagePackFormatter<T>)(object)SavePlayerDesignResponseFormatter.Instance;
            if (typeof(T) == typeof(DeletePlayerDesignRequestPacket))
                return (IMessagePackFormatter<T>)(object)DeletePlayerDesignRequestFormatter.Instance;
            if (typeof(T) == typeof(DeletePlayerDesignResponsePacket))
                return (IMessagePackFormatter<T>)(object)DeletePlayerDesignResponseFormatter.Instance;
            if (typeof(T) == typeof(VoteDesignRequestPacket))
                return (IMessagePackFormatter<T>)(object)VoteDesignRequestFormatter.Instance;
            if (typeof(T) == typeof(VoteDesignResponsePacket))
                return (IMessagePackFormatter<T>)(object)VoteDesignResponseFormatter.Instance;
            if (typeof(T) == typeof(SaveFeedDesignRequestPacket))
                return (IMessagePackFormatter<T>)(object)SaveFeedDesignRequestFormatter.Instance;
            if (typeof(T) == typeof(SaveFeedDesignResponsePacket))
                return (IMessagePackFormatter<T>)(object)SaveFeedDesignResponseFormatter.Instance;
            if (typeof(T) == typeof(GetSavedDesignsRequestPacket))
                return (IMessagePackFormatter<T>)(object)GetSavedDesignsRequestFormatter.Instance;
            if (typeof(T) == typeof(GetSavedDesignsResponsePacket))
                return (IMessagePackFormatter<T>)(object)GetSavedDesignsResponseFormatter.Instance;
            // Null passes T on to whichever resolver is asked next.
            return null;
        }
    }

    public sealed class SubmitDesignRequestFormatter : IMessagePackFormatter<SubmitDesignRequestPacket>
    {
        /// <summary>
        /// A shared, stateless instance that the resolver returns.
        /// </summary>
        public static readonly SubmitDesignRequestFormatter Instance = new SubmitDesignRequestFormatter();
        public void Serialize(ref MessagePackWriter writer, SubmitDesignRequestPacket value, MessagePackSerializerOptions options)
        {
            // Five fields are written: DNA, description, Privacy as a string, the ForSale flag and
            // SalePrice as an integer.
            writer.WriteArrayHeader(5);
            writer.Write(value.DnaString);
            writer.Write(value.Description);
            writer.Write(value.Privacy);
            writer.Write(value.ForSale);
            writer.Write(value.SalePrice);
        }
        public SubmitDesignRequestPacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            // Fields are read in the write order without checking the header count.
            reader.ReadArrayHeader();
            return new SubmitDesignRequestPacket
            {
                DnaString = reader.ReadString(),
                Description = reader.ReadString(),
                Privacy = reader.ReadString(),
                ForSale = reader.ReadBoolean(),
                SalePrice = reader.ReadInt32()
            };
        }
    }

    public sealed class SubmitDesignResponseFormatter : IMessagePackFormatter<SubmitDesignResponsePacket>
    {
        public static readonly SubmitDesignResponseFormatter Instance = new SubmitDesignResponseFormatter();
        public void Serialize(ref MessagePackWriter writer, SubmitDesignResponsePacket value, MessagePackSerializerOptions options)
        {
            // DesignId is the last of three elements, and the reader takes it with ReadInt32.
            writer.WriteArrayHeader(3);
            writer.Write(value.Success);
            writer.Write(value.Error);
            writer.Write(value.DesignId);
        }
        public SubmitDesignResponsePacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            reader.ReadArrayHeader();
            return new SubmitDesignResponsePacket
            {
                Success = reader.ReadBoolean(),
                Error = reader.ReadString(),
                DesignId = reader.ReadInt32()
            };
        }
    }

    public sealed class GetDesignFeedRequestFormatter : IMessagePackFormatter<GetDesignFeedRequestPacket>
    {
        public static readonly GetDesignFeedRequestFormatter Instance = new GetDesignFeedRequestFormatter();
        public void Serialize(ref MessagePackWriter writer, GetDesignFeedRequestPacket value, MessagePackSerializerOptions options)
        {
            // Offset, Limit and SortMode are all written as integers.
            writer.WriteArrayHeader(3);
            writer.Write(value.Offset);
            writer.Write(value.Limit);
            writer.Write(value.SortMode);
        }
        public GetDesignFeedRequestPacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            reader.ReadArrayHeader();
            return new GetDesignFeedRequestPacket
            {
                Offset = reader.ReadInt32(),
                Limit = reader.ReadInt32(),
                SortMode = reader.ReadInt32()
            };
        }
    }

    /// <summary>
    /// Unlike the simpler formatters above, this one writes nested arrays and turns nulls into
    /// empty values.
    /// </summary>
    public sealed class GetDesignFeedResponseFormatter : IMessagePackFormatter<GetDesignFeedResponsePacket>
    {
        public static readonly GetDesignFeedResponseFormatter Instance = new GetDesignFeedResponseFormatter();
        public void Serialize(ref MessagePackWriter writer, GetDesignFeedResponsePacket value, MessagePackSerializerOptions options)
        {
            // The outer array always has three elements: the entries array, the error string and
            // the voted ids array.
            writer.WriteArrayHeader(3);
            var entries = value.Entries;
            // Null and empty Entries produce the same empty array, so the receiver cannot tell
            // them apart and always gets a list.
            if (entries == null || entries.Count == 0)
                writer.WriteArrayHeader(0);
            else
            {
                writer.WriteArrayHeader(entries.Count);
                foreach (var e in entries)
                {
                    // Each entry is its own six-element array. The order here must match the
                    // object initializer in Deserialize.
                    writer.WriteArrayHeader(6);
                    writer.Write(e.Id);
                    writer.Write(e.AuthorName);
                    writer.Write(e.DesignName);
                    writer.Write(e.DnaString);
                    writer.Write(e.ModuleCount);
                    writer.Write(e.WeeklyAwards);
                }
            }
            // A null Error is sent as an empty string rather than nil.
            writer.Write(value.Error ?? string.Empty);
            var voted = value.VotedPostIds;
            // Voted ids follow the same rule as entries: null or empty becomes a zero-length
            // array.
            if (voted == null || voted.Count == 0)
                writer.WriteArrayHeader(0);
            else
            {
                writer.WriteArrayHeader(voted.Count);
                foreach (var id in voted)
                    writer.Write(id);
            }
        }
        public GetDesignFeedResponsePacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            // The outer header is read but its count is not used. The three parts are then read in
            // fixed order.
            reader.ReadArrayHeader();
            int entriesLen = reader.ReadArrayHeader();
            // The list capacity comes from the header count. For example, 2 entries and 1 voted id
            // arrive as [[[6 fields],[6 fields]], error, [id]], giving entriesLen 2 and votedLen
            // 1.
            var entries = new List<DesignFeedEntry>(entriesLen);
            for (int i = 0; i < entriesLen; i++)
            {
                // The inner entry header count is ignored, and exactly six values are read for
                // each entry.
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
            // Error is read as a string. Because Serialize writes an empty string instead of nil,
            // output from this formatter yields a non-null value.
            string error = reader.ReadString();
            int votedLen = reader.ReadArrayHeader();
            var votedPostIds = new List<int>(votedLen);
            for (int i = 0; i < votedLen; i++)
                votedPostIds.Add(reader.ReadInt32());
            // Entries and VotedPostIds are always non-null lists, though they may be empty.
            return new GetDesignFeedResponsePacket { Entries = entries, Error = error, VotedPostIds = votedPostIds };
        }
    }

    public sealed class GetPlayerDesignsRequestFormatter : IMessagePackFormatter<GetPlayerDesignsRequestPacket>
    {
        public static readonly GetPlayerDesignsRequestFormatter Instance = new GetPlayerDesignsRequestFormatter();
        /// <summary>
        /// The request has no fields, so it is sent as an empty array.
        /// </summary>
        public void Serialize(ref MessagePackWriter writer, GetPlayerDesignsRequestPacket value, MessagePackSerializerOptions options) { writer.WriteArrayHeader(0); }
        public GetPlayerDesignsRequestPacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            // Reads the empty array header and builds a packet with default values.
            reader.ReadArrayHeader();
            return new GetPlayerDesignsRequestPacket();
        }
    }
}
