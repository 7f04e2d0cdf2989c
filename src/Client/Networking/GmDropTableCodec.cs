/*
 * Encodes a list of drop tables as a counted MessagePack array, passing each element to the shared
 * DropTableDto formatter, and decodes it back in the same order.
 */
using System.Collections.Generic;
using MessagePack;
using MessagePack.Formatters;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Client.Networking
{
    internal static class GmDropTableCodec
    {
        public static void Write(ref MessagePackWriter w, List<DropTableDto>? list, MessagePackSerializerOptions o)
        {
            // A null list goes out as nil, not as an empty array, and Read maps that nil to an
            // empty list, so a null list comes back as an empty list after a round trip.
            if (list == null) { w.WriteNil(); return; }
            w.WriteArrayHeader(list.Count);
            foreach (var item in list)
                DropTableDtoFormatter.Instance.Serialize(ref w, item, o);
        }

        public static List<DropTableDto> Read(ref MessagePackReader r, MessagePackSerializerOptions o)
        {
            if (r.TryReadNil()) return new List<DropTableDto>();
            var n = r.ReadArrayHeader();
            var list = new List<DropTableDto>(n);
            for (var i = 0; i < n; i++)
                list.Add(DropTableDtoFormatter.Instance.Deserialize(ref r, o));
            return list;
        }
    }
}
