/*
 * Encodes and decodes a list of entity templates as a counted MessagePack array, one
 * EntityTemplateDto per element, through that type's shared formatter instance.
 */
using System.Collections.Generic;
using MessagePack;
using MessagePack.Formatters;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Client.Networking
{
    internal static class GmEntityTemplateCodec
    {
        public static void Write(ref MessagePackWriter w, List<EntityTemplateDto>? list, MessagePackSerializerOptions o)
        {
            if (list == null) { w.WriteNil(); return; }
            w.WriteArrayHeader(list.Count);
            foreach (var item in list)
                EntityTemplateDtoFormatter.Instance.Serialize(ref w, item, o);
        }

        public static List<EntityTemplateDto> Read(ref MessagePackReader r, MessagePackSerializerOptions o)
        {
            // Read consumes a nil marker and returns an empty list. Otherwise the header count
            // sets how many templates are read, and the list is pre-sized to that count.
            if (r.TryReadNil()) return new List<EntityTemplateDto>();
            var n = r.ReadArrayHeader();
            var list = new List<EntityTemplateDto>(n);
            for (var i = 0; i < n; i++)
                list.Add(EntityTemplateDtoFormatter.Instance.Deserialize(ref r, o));
            return list;
        }
    }
}
