/*
 * Maps ten store message types to hand-written MessagePack formatters through one resolver. Each
 * formatter writes a fixed-length array in a set field order, and its Deserialize reads the same
 * fields back in the same order. The declared array length is read and then ignored, so writer and
 * reader must agree exactly on count and order. Guid request ids go through the Guid formatter
 * from the active options' resolver. The catalog response nests the listing formatter for each
 * row.
 */
using System;
using System.Collections.Generic;
using MessagePack;
using MessagePack.Formatters;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Client.Networking
{
    public sealed class StorePacketResolver : IFormatterResolver
    {
        public static readonly StorePacketResolver Instance = new StorePacketResolver();

        private StorePacketResolver()
        {
        }

        public IMessagePackFormatter<T>? GetFormatter<T>()
        {
            if (typeof(T) == typeof(StoreCatalogRequest))
            {
                return (IMessagePackFormatter<T>)(object)StoreCatalogRequestFormatter.Instance;
            }

            if (typeof(T) == typeof(StoreCatalogResponse))
            {
                return (IMessagePackFormatter<T>)(object)StoreCatalogResponseFormatter.Instance;
            }

            if (typeof(T) == typeof(StoreListingDto))
            {
                return (IMessagePackFormatter<T>)(object)StoreListingDtoFormatter.Instance;
            }

            if (typeof(T) == typeof(PurchaseStoreItemPacket))
            {
                return (IMessagePackFormatter<T>)(object)PurchaseStoreItemPacketFormatter.Instance;
            }

            if (typeof(T) == typeof(PurchaseStoreItemResult))
            {
                return (IMessagePackFormatter<T>)(object)PurchaseStoreItemResultFormatter.Instance;
            }

            if (typeof(T) == typeof(SellStoreItemPacket))
            {
                return (IMessagePackFormatter<T>)(object)SellStoreItemPacketFormatter.Instance;
            }

            if (typeof(T) == typeof(SellStoreItemResult))
            {
                return (IMessagePackFormatter<T>)(object)SellStoreItemResultFormatter.Instance;
            }

            if (typeof(T) == typeof(SellStoreItemLineDto))
            {
                return (IMessagePackFormatter<T>)(object)SellStoreItemLineDtoFormatter.Instance;
            }

            if (typeof(T) == typeof(SellStoreItemsBatchPacket))
            {
                return (IMessagePackFormatter<T>)(object)SellStoreItemsBatchPacketFormatter.Instance;
            }

            if (typeof(T) == typeof(SellStoreItemsBatchResult))
            {
                return (IMessagePackFormatter<T>)(object)SellStoreItemsBatchResultFormatter.Instance;
            }

            return null;
        }
    }

    internal static class StorePacketGuidCodec
    {
        public static void Write(ref MessagePackWriter writer, Guid value, MessagePackSerializerOptions options)
        {
            // The Guid encoding is whatever the configured resolver supplies.
            // GetFormatterWithVerify throws if that resolver has no Guid formatter.
            options.Resolver.GetFormatterWithVerify<Guid>().Serialize(ref writer, value, options);
        }

        public static Guid Read(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            return options.Resolver.GetFormatterWithVerify<Guid>().Deserialize(ref reader, options);
        }
    }

    internal sealed class StoreCatalogRequestFormatter : IMessagePackFormatter<StoreCatalogRequest>
    {
        public static readonly StoreCatalogRequestFormatter Instance = new StoreCatalogRequestFormatter();

        public void Serialize(ref MessagePackWriter writer, StoreCatalogRequest value, MessagePackSerializerOptions options)
        {
            writer.WriteArrayHeader(1);
            writer.Write(value.ServiceProviderId);
        }

        public StoreCatalogRequest Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            // The header length is discarded, and exactly one field is read whatever the array
            // claims to hold.
            _ = reader.ReadArrayHeader();
            var req = new StoreCatalogRequest();
            req.ServiceProviderId = reader.ReadString();
            return req;
        }
    }

    internal sealed class StoreListingDtoFormatter : IMessagePackFormatter<StoreListingDto>
    {
        public static readonly StoreListingDtoFormatter Instance = new StoreListingDtoFormatter();

        public void Serialize(ref MessagePackWriter writer, StoreListingDto value, MessagePackSerializerOptions options)
        {
            // Three integers in the order DefinitionId, PriceCredits, Units, which Deserialize
            // reads back in the same order.
            writer.WriteArrayHeader(3);
            writer.Write(value.DefinitionId);
            writer.Write(value.PriceCredits);
            writer.Write(value.Units);
        }

        public StoreListingDto Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            _ = reader.ReadArrayHeader();
            var dto = new StoreListingDto();
            dto.DefinitionId = reader.ReadInt32();
            dto.PriceCredits = reader.ReadInt32();
            dto.Units = reader.ReadInt32();
            return dto;
        }
    }

    internal sealed class StoreCatalogResponseFormatter : IMessagePackFormatter<StoreCatalogResponse>
    {
        public static readonly StoreCatalogResponseFormatter Instance = new StoreCatalogResponseFormatter();

        public void Serialize(ref MessagePackWriter writer, StoreCatalogResponse value, MessagePackSerializerOptions options)
        {
            writer.WriteArrayHeader(3);
            writer.Write(value.ServiceProviderId);
            // Null Listings go out as nil. The reader turns that nil into an empty list, so
            // Listings is never null after a round trip.
            if (value.Listings == null)
            {
                writer.WriteNil();
            }
            else
            {
                // The inner array length is the list count, and each row then writes its own
                // three-entry array.
                writer.WriteArrayHeader(value.Listings.Count);
                foreach (var row in value.Listings)
                {
                    StoreListingDtoFormatter.Instance.Serialize(ref writer, row, options);
                }
            }

            // A null Error is sent as an empty string, so the receiving side sees "" and not null.
            writer.Write(value.Error ?? string.Empty);
        }

        public StoreCatalogResponse Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            _ = reader.ReadArrayHeader();
            var rsp = new StoreCatalogResponse();
            rsp.ServiceProviderId = reader.ReadString();
            // TryReadNil consumes the nil only when it is there. Otherwise the token stays in
            // place for ReadArrayHeader.
            if (reader.TryReadNil())
            {
                rsp.Listings = new List<StoreListingDto>();
            }
            else
            {
                var n = reader.ReadArrayHeader();
                // The list is presized to the announced row count. For example, a header of 3
                // gives a capacity of 3 and three listing reads.
                rsp.Listings = new List<StoreListingDto>(n);
                for (var i = 0; i < n; i++)
                {
                    // The listing formatter is called directly, not looked up through the
                    // resolver, so rows always use this layout.
                    rsp.Listings.Add(StoreListingDtoFormatter.Instance.Deserialize(ref reader, options));
                }
            }

            rsp.Error = reader.ReadString();
            return rsp;
        }
    }

    internal sealed class PurchaseStoreItemPacketFormatter : IMessagePackFormatter<PurchaseStoreItemPacket>
    {
        public static readonly PurchaseStoreItemPacketFormatter Instance = new PurchaseStoreItemPacketFormatter();

        public void Serialize(ref MessagePackWriter writer, PurchaseStoreItemPacket value, MessagePackSerializerOptions options)
        {
            // RequestId is a Guid in the fourth slot here, while the sell packets carry their
            // request id as a string.
            writer.WriteArrayHeader(4);
            writer.Write(value.ServiceProviderId);
            writer.Write(value.DefinitionId);
            writer.Write(value.Units);
            StorePacketGuidCodec.Write(ref writer, value.RequestId, options);
        }

        public PurchaseStoreItemPacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            _ = reader.ReadArrayHeader();
            var p = new PurchaseStoreItemPacket();
            p.ServiceProviderId = reader.ReadString();
            p.DefinitionId = reader.ReadInt32();
            p.Units = reader.ReadInt32();
            p.RequestId = StorePacketGuidCodec.Read(ref reader, options);
            return p;
        }
    }

    internal sealed class PurchaseStoreItemResultFormatter : IMessagePackFormatter<PurchaseStoreItemResult>
    {
        public static readonly PurchaseStoreItemResultFormatter Instance = new PurchaseStoreItemResultFormatter();

        public void Serialize(ref MessagePackWriter writer, PurchaseStoreItemResult value, MessagePackSerializerOptions options)
        {
            // The field order differs from the purchase packet: Success first, then Error,
            // RequestId, DefinitionId, Units. Deserialize must follow this exact order.
            writer.WriteArrayHeader(5);
            writer.Write(value.Success);
            writer.Write(value.Error ?? string.Empty);
            StorePacketGuidCodec.Write(ref writer, value.RequestId, options);
            writer.Write(value.DefinitionId);
            writer.Write(value.Units);
        }

        public PurchaseStoreItemResult Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            _ = reader.ReadArrayHeader();
            var r = new PurchaseStoreItemResult();
            r.Success = reader.ReadBoolean();
            // A nil Error on the wire comes back as null, since ReadString returns null for nil.
            r.Error = reader.ReadString();
            r.RequestId = StorePacketGuidCodec.Read(ref reader, options);
            r.DefinitionId = reader.ReadInt32();
            r.Units = reader.ReadInt32();
            return r;
        }
    }

    internal sealed class SellStoreItemPacketFormatter : IMessagePackFormatter<SellStoreItemPacket>
    {
        public static readonly SellStoreItemPacketFormatter Instance = new SellStoreItemPacketFormatter();

        public void Serialize(ref MessagePackWriter writer, SellStoreItemPacket value, MessagePackSerializerOptions options)
        {
            writer.WriteArrayHeader(5);
            // Each null string is sent as empty, so a round trip turns null ids into "" and not
            // null.
            writer.Write(value.ServiceProviderId ?? string.Empty);
            writer.Write(value.SourceStorageId ?? string.Empty);
            writer.Write(value.StackInstanceId ?? string.Empty);
            writer.Write(value.Units);
            writer.Write(value.RequestId ?? string.Empty);
        }

        public SellStoreItemPacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            _ = reader.ReadArrayHeader();
            var p = new SellStoreItemPacket();
            p.ServiceProviderId = reader.ReadString();
            p.SourceStorageId = reader.ReadString();
            p.StackInstanceId = reader.ReadString();
            p.Units = reader.ReadInt32();
            p.RequestId = reader.ReadString();
            return p;
        }
    }

    internal sealed class SellStoreItemResultFormatter : IMessagePackFormatter<SellStoreItemResult>
    {
        public static readonly SellStoreItemResultFormatter Instance = new SellStoreItemResultFormatter();

        public void Serialize(ref MessagePackWriter writer, SellStoreItemResult value, MessagePackSerializerOptions options)
        {
            // Six fields in the order Success, Error, RequestId, DefinitionId, Units,
            // CreditsGranted. The reader below consumes them in that same order.
            writer.WriteArrayHeader(6);
            writer.Write(value.Success);
            writer.Write(value.Error ?? string.Empty);
            writer.Write(value.RequestId ?? string.Empty);
            writer.Write(value.DefinitionId);
            writer.Write(value.Units);
            writer.Write(value.CreditsGranted);
        }

        public SellStoreItemResult Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            _ = reader.ReadArrayHeader();
            var r = new SellStoreItemResult();
            r.Success = reader.ReadBoolean();
            r.Error = reader.ReadString();
            // RequestId is read as a string, matching the string written by the sell formatters
            // but not the Guid used by the purchase formatters.
            r.RequestId = reader.ReadString();
            r.DefinitionId = reader.ReadInt32();
            r.Units = reader.ReadInt32();
            r.CreditsGranted = reader.ReadInt32();
            return r;
        }
    }
}
