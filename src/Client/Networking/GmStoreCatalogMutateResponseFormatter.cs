/*
 * Serializes the response to a store-catalog add or remove as a five-element array: success flag,
 * error text, provider id, the resulting listings and the denied flag. Deserialize reads them back
 * in exactly that order.
 */
using MessagePack;
using MessagePack.Formatters;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Client.Networking
{
    internal sealed class GmStoreCatalogMutateResponseFormatter : IMessagePackFormatter<GmStoreCatalogMutateResponse>
    {
        public static readonly GmStoreCatalogMutateResponseFormatter Instance = new GmStoreCatalogMutateResponseFormatter();

        public void Serialize(ref MessagePackWriter w, GmStoreCatalogMutateResponse v, MessagePackSerializerOptions o)
        {
            w.WriteArrayHeader(5);
            w.Write(v.Success);
            // A null Error becomes an empty string on the wire. Success comes first here, unlike
            // the get response, where the provider id leads.
            w.Write(v.Error ?? string.Empty);
            w.Write(v.ServiceProviderId);
            GmControlListingsCodec.Write(ref w, v.Listings, o);
            w.Write(v.Denied);
        }

        public GmStoreCatalogMutateResponse Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
        {
            r.ReadArrayHeader();
            return new GmStoreCatalogMutateResponse
            {
                Success = r.ReadBoolean(),
                Error = r.ReadString(),
                ServiceProviderId = r.ReadString(),
                Listings = GmControlListingsCodec.Read(ref r, o),
                Denied = r.ReadBoolean()
            };
        }
    }
}
