/*
 * Encodes five city-builder messages as MessagePack arrays in which each field's position in the
 * array identifies it. A single resolver maps each message type to its formatter. The writers emit
 * a fixed element count and send null strings as empty strings. The DeployCityAnchorRequest and
 * GetCityStateRequest readers read the header and then a fixed sequence of values. The other three
 * readers loop over the received element count, assign the positions they know and skip the rest.
 * CityBuilderPacketResolver hands out shared formatter instances and returns null for any other
 * type.
 */
using MessagePack;
using MessagePack.Formatters;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Client.Networking
{
    /// <summary>
    /// Sends the request as a one-element array that holds only the request id.
    /// </summary>
    internal sealed class DeployCityAnchorRequestFormatter : IMessagePackFormatter<DeployCityAnchorRequest>
    {
        public void Serialize(ref MessagePackWriter w, DeployCityAnchorRequest v, MessagePackSerializerOptions o)
        {
            w.WriteArrayHeader(1);
            // A null id goes out as an empty string, so this writer never puts nil in the slot.
            w.Write(v.RequestId ?? string.Empty);
        }

        public DeployCityAnchorRequest Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
        {
            // The element count is read and set aside, and the id is taken from the next element
            // whatever the count says.
            r.ReadArrayHeader();
            return new DeployCityAnchorRequest { RequestId = r.ReadString() };
        }

        /// <summary>
        /// The formatter holds no state, so this one object serves every call, and the resolver
        /// returns this same instance.
        /// </summary>
        public static readonly DeployCityAnchorRequestFormatter Instance = new DeployCityAnchorRequestFormatter();
    }

    internal sealed class GetCityStateRequestFormatter : IMessagePackFormatter<GetCityStateRequest>
    {
        public void Serialize(ref MessagePackWriter w, GetCityStateRequest v, MessagePackSerializerOptions o)
        {
            w.WriteArrayHeader(1);
            // Reserved fills the only slot, and Deserialize reads it back with ReadByte.
            w.Write(v.Reserved);
        }

        public GetCityStateRequest Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
        {
            r.ReadArrayHeader();
            return new GetCityStateRequest { Reserved = r.ReadByte() };
        }

        public static readonly GetCityStateRequestFormatter Instance = new GetCityStateRequestFormatter();
    }

    internal sealed class CityStateResponseFormatter : IMessagePackFormatter<CityStateResponse>
    {
        public void Serialize(ref MessagePackWriter w, CityStateResponse v, MessagePackSerializerOptions o)
        {
            // The ten elements run in the order the reader's switch expects, from Success at index
            // 0 to CityName at index 9. Moving a write here means moving the matching case there.
            w.WriteArrayHeader(10);
            w.Write(v.Success);
            w.Write(v.Error ?? string.Empty);
            w.Write(v.HasCity);
            w.Write(v.CityId);
            w.Write(v.OriginX);
            w.Write(v.OriginY);
            w.Write(v.OriginZ);
            w.Write(v.CityDna ?? string.Empty);
            w.Write(v.OwnerName ?? string.Empty);
            w.Write(v.CityName ?? string.Empty);
        }

        public CityStateResponse Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
        {
            // The received count drives the loop. A shorter array leaves later fields at their
            // defaults, and a longer one is consumed through Skip. For example, a count of 3 sets
            // only Success, Error and HasCity, while a count of 12 fills all ten fields and skips
            // indexes 10 and 11.
            int arrayCount = r.ReadArrayHeader();
            CityStateResponse result = new CityStateResponse();
            for (int i = 0; i < arrayCount; i++)
            {
                switch (i)
                {
                    case 0: result.Success = r.ReadBoolean(); break;
                    case 1: result.Error = r.ReadString(); break;
                    case 2: result.HasCity = r.ReadBoolean(); break;
                    case 3: result.CityId = r.ReadInt32(); break;
                    case 4: result.OriginX = r.ReadSingle(); break;
                    case 5: result.OriginY = r.ReadSingle(); break;
                    case 6: result.OriginZ = r.ReadSingle(); break;
                    case 7: result.CityDna = r.ReadString(); break;
                    case 8: result.OwnerName = r.ReadString(); break;
                    case 9: result.CityName = r.ReadString(); break;
                    // Skip consumes the whole extra element, nested arrays or maps included, so
                    // the reader finishes positioned just after this array.
                    default: r.Skip(); break;
                }
            }
            return result;
        }

        public static readonly CityStateResponseFormatter Instance = new CityStateResponseFormatter();
    }

    internal sealed class RenameCityRequestFormatter : IMessagePackFormatter<RenameCityRequest>
    {
        public void Serialize(ref MessagePackWriter w, RenameCityRequest v, MessagePackSerializerOptions o)
        {
            // There are two slots, with index 0 for the request id and index 1 for the new name,
            // and the reader's switch uses the same indexes.
            w.WriteArrayHeader(2);
            w.Write(v.RequestId ?? string.Empty);
            w.Write(v.NewName ?? string.Empty);
        }

        public RenameCityRequest Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
        {
            // This is the same tolerant loop as in CityStateResponseFormatter: missing slots leave
            // the properties unset and extra slots are skipped.
            int arrayCount = r.ReadArrayHeader();
            RenameCityRequest result = new RenameCityRequest();
            for (int i = 0; i < arrayCount; i++)
            {
                switch (i)
                {
                    case 0: result.RequestId = r.ReadString(); break;
                    case 1: result.NewName = r.ReadString(); break;
                    default: r.Skip(); break;
                }
            }
            return result;
        }

        public static readonly RenameCityRequestFormatter Instance = new RenameCityRequestFormatter();
    }

    internal sealed class SaveCityDnaRequestFormatter : IMessagePackFormatter<SaveCityDnaRequest>
    {
        public void Serialize(ref MessagePackWriter w, SaveCityDnaRequest v, MessagePackSerializerOptions o)
        {
            // Index 0 holds the request id and index 1 holds the city DNA string, in the order the
            // switch below reads them.
            w.WriteArrayHeader(2);
            w.Write(v.RequestId ?? string.Empty);
            w.Write(v.CityDna ?? string.Empty);
        }

        public SaveCityDnaRequest Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
        {
            // A count of 1 sets only RequestId and leaves CityDna unset, and any count above 2 has
            // its extra elements skipped.
            int arrayCount = r.ReadArrayHeader();
            SaveCityDnaRequest result = new SaveCityDnaRequest();
            for (int i = 0; i < arrayCount; i++)
            {
                switch (i)
                {
                    case 0: result.RequestId = r.ReadString(); break;
                    case 1: result.CityDna = r.ReadString(); break;
                    default: r.Skip(); break;
                }
            }
            return result;
        }

        public static readonly SaveCityDnaRequestFormatter Instance = new SaveCityDnaRequestFormatter();
    }

    /// <summary>
    /// This is the lookup MessagePack calls to find a formatter for each city-builder message type.
    /// </summary>
    public sealed class CityBuilderPacketResolver : IFormatterResolver
    {
        /// <summary>
        /// The private constructor leaves Instance as the only resolver object.
        /// </summary>
        private CityBuilderPacketResolver() { }

        public IMessagePackFormatter<T> GetFormatter<T>()
        {
            // Each check compares types exactly, so a subclass of a message type gets no formatter
            // here. The cast goes through object because the compiler cannot convert a concrete
            // formatter straight to IMessagePackFormatter<T> for an open T.
            if (typeof(T) == typeof(DeployCityAnchorRequest)) return (IMessagePackFormatter<T>)(object)DeployCityAnchorRequestFormatter.Instance;
            if (typeof(T) == typeof(GetCityStateRequest)) return (IMessagePackFormatter<T>)(object)GetCityStateRequestFormatter.Instance;
            if (typeof(T) == typeof(CityStateResponse)) return (IMessagePackFormatter<T>)(object)CityStateResponseFormatter.Instance;
            if (typeof(T) == typeof(RenameCityRequest)) return (IMessagePackFormatter<T>)(object)RenameCityRequestFormatter.Instance;
            if (typeof(T) == typeof(SaveCityDnaRequest)) return (IMessagePackFormatter<T>)(object)SaveCityDnaRequestFormatter.Instance;
            // Returning null lets a composite MessagePack resolver move on to its next resolver
            // for this type.
            return null;
        }

        public static readonly CityBuilderPacketResolver Instance = new CityBuilderPacketResolver();
    }
}
