/*
 * Formatters for drop tables and their entries. A table embeds its entries through
 * GmDropTableEntryCodec, which calls DropTableEntryDtoFormatter for each element, so an encoded
 * table holds arrays nested two levels deep.
 */
using MessagePack;
using MessagePack.Formatters;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Client.Networking
{
    internal sealed class DropTableEntryDtoFormatter : IMessagePackFormatter<DropTableEntryDto>
    {
        public static readonly DropTableEntryDtoFormatter Instance = new DropTableEntryDtoFormatter();

        public void Serialize(ref MessagePackWriter w, DropTableEntryDto v, MessagePackSerializerOptions o)
        {
            w.WriteArrayHeader(6);
            w.Write(v.EntryId);
            // A null ExecutionMode is sent as "Loot", so the receiver gets a mode string in every
            // case.
            w.Write(v.ExecutionMode ?? "Loot");
            w.Write(v.ItemId);
            w.Write(v.DropChance);
            w.Write(v.MinQuantity);
            w.Write(v.MaxQuantity);
        }

        public DropTableEntryDto Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
        {
            r.ReadArrayHeader();
            return new DropTableEntryDto
            {
                EntryId = r.ReadInt64(),
                ExecutionMode = r.ReadString(),
                ItemId = r.ReadInt32(),
                DropChance = r.ReadSingle(),
                MinQuantity = r.ReadInt32(),
                MaxQuantity = r.ReadInt32()
            };
        }
    }

    internal sealed class DropTableDtoFormatter : IMessagePackFormatter<DropTableDto>
    {
        public static readonly DropTableDtoFormatter Instance = new DropTableDtoFormatter();

        public void Serialize(ref MessagePackWriter w, DropTableDto v, MessagePackSerializerOptions o)
        {
            w.WriteArrayHeader(4);
            w.Write(v.DropTableId ?? string.Empty);
            w.Write(v.Description ?? string.Empty);
            w.Write(v.RollCount);
            // Null Entries is written as nil and comes back as an empty list.
            GmDropTableEntryCodec.Write(ref w, v.Entries, o);
        }

        public DropTableDto Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
        {
            r.ReadArrayHeader();
            return new DropTableDto
            {
                DropTableId = r.ReadString(),
                Description = r.ReadString(),
                RollCount = r.ReadByte(),
                Entries = GmDropTableEntryCodec.Read(ref r, o)
            };
        }
    }
}
