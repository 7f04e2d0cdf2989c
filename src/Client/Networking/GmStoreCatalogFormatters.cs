/*
 * Formatters for the store-catalog get, add and remove messages, each written as a fixed-length
 * MessagePack array whose elements are positional. Serialize and Deserialize must list the fields
 * in the same order, because Deserialize reads the array header and ignores its count. Listings in
 * the get response go through GmControlListingsCodec, so the layout of a listing is defined there.
 */
using MessagePack;
using MessagePack.Formatters;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Client.Networking
{
    internal sealed class GmStoreCatalogGetResponseFormatter : IMessagePackFormatter<GmStoreCatalogGetResponse>
    {
        /// <summary>
        /// The formatters hold no state, so one shared instance serves every call.
        /// </summary>
        public static readonly GmStoreCatalogGetResponseFormatter Instance = new GmStoreCatalogGetResponseFormatter();

        public void Serialize(ref MessagePackWriter w, GmStoreCatalogGetResponse v, MessagePackSerializerOptions o)
        {
            w.WriteArrayHeader(4);
            w.Write(v.ServiceProviderId);
            GmControlListingsCodec.Write(ref w, v.Listings, o);
            // A null Error is sent as an empty string, so after decoding the caller sees ""
            // instead of null.
            w.Write(v.Error ?? string.Empty);
            w.Write(v.Denied);
        }

        public GmStoreCatalogGetResponse Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
        {
            r.ReadArrayHeader();
            return new GmStoreCatalogGetResponse
            {
                ServiceProviderId = r.ReadString(),
                Listings = GmControlListingsCodec.Read(ref r, o),
                Error = r.ReadString(),
                Denied = r.ReadBoolean()
            };
        }
    }

    internal sealed class GmStoreCatalogAddRequestFormatter : IMessagePackFormatter<GmStoreCatalogAddRequest>
    {
        public static readonly GmStoreCatalogAddRequestFormatter Instance = new GmStoreCatalogAddRequestFormatter();

        public void Serialize(ref MessagePackWriter w, GmStoreCatalogAddRequest v, MessagePackSerializerOptions o)
        {
            // Four positional elements follow: provider id, definition id, price in credits and
            // units. The reader expects the three numbers as Int32.
            w.WriteArrayHeader(4);
            w.Write(v.ServiceProviderId);
            w.Write(v.DefinitionId);
            w.Write(v.PriceCredits);
            w.Write(v.Units);
        }

        public GmStoreCatalogAddRequest Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
        {
            r.ReadArrayHeader();
            return new GmStoreCatalogAddRequest
            {
                ServiceProviderId = r.ReadString(),
                DefinitionId = r.ReadInt32(),
                PriceCredits = r.ReadInt32(),
                Units = r.ReadInt32()
            };
        }
    }

    internal sealed class GmStoreCatalogRemoveRequestFormatter : IMessagePackFormatter<GmStoreCatalogRemoveRequest>
    {
        public static readonly GmStoreCatalogRemoveRequestFormatter Instance = new GmStoreCatalogRemoveRequestFormatter();

        public void Serialize(ref MessagePackWriter w, GmStoreCatalogRemoveRequest v, MessagePackSerializerOptions o)
        {
            // Remove carries only the provider and definition ids, with no price or units.
            w.WriteArrayHeader(2);
            w.Write(v.ServiceProviderId);
            w.Write(v.DefinitionId);
        }

        public GmStoreCatalogRemoveRequest Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
        {
            r.ReadArrayHeader();
            return new GmStoreCatalogRemoveRequest { ServiceProviderId = r.ReadString(), DefinitionId = r.ReadInt32() };
        }
    }
}
