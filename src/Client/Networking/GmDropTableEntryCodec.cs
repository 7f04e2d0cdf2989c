/*
 * Does the same job as the drop-table list codec, but for drop-table entries. Write emits an array
 * header with the element count, then each entry. DropTableDtoFormatter calls it to encode its
 * Entries field.
 */
using System.Collections.Generic;
using MessagePack;
using MessagePack.Formatters;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Client.Networking
{
    internal static class GmDropTableEntryCodec
    {
        public static void Write(ref MessagePackWriter w, List<DropTableEntryDto>? list, MessagePackSerializerOptions o)
        {
            if (list == null) { w.WriteNil(); return; }
            w.WriteArrayHeader(list.Count);
            foreach (var item in list)
                DropTableEntryDtoFormatter.Instance.Serialize(ref w, item, o);
        }

        public static List<DropTableEntryDto> Read(ref MessagePackReader r, MessagePackSerializerOptions o)
        {
            // Nil decodes to a new empty list, never to null, so callers can iterate the result
            // without a null check.
            if (r.TryReadNil()) return new List<DropTableEntryDto>();
            var n = r.ReadArrayHeader();
            var list = new List<DropTableEntryDto>(n);
            for (var i = 0; i < n; i++)
                list.Add(DropTableEntryDtoFormatter.Instance.Deserialize(ref r, o));
            return list;
        }
    }
}
