/*
 * Provides hand-written MessagePack serialization for game-master control messages. The resolver
 * maps each supported message or DTO type to a singleton formatter, and the small codec classes
 * hold shared routines for Guid values and lists of store listings. Options whose resolver
 * includes GmControlPacketResolver can then serialize these types; for any other type the resolver
 * returns null, so a later resolver in a composite chain can answer. The formatter shown writes
 * its message as a positional array, so the order and count of fields are the contract between
 * writer and reader.
 */
using System;
using System.Collections.Generic;
using MessagePack;
using MessagePack.Formatters;
using VelteDor.Client.Networking;
using VelteDor.Shared.Protocol;

namespace VelteDor.Shared.Protocol.Messages
{
    /// <summary>
    /// A stateless singleton with a private constructor and a shared Instance. GetFormatter
    /// compares T against each known type in turn and returns the matching formatter, e.g. T =
    /// GmCheatsGetRequest yields GmCheatsGetRequestFormatter.Instance; since the types are
    /// distinct, the order of the checks does not change the result.
    /// </summary>
    public sealed class GmControlPacketResolver : IFormatterResolver
    {
        public static readonly GmControlPacketResolver Instance = new();

        private GmControlPacketResolver()
        {
        }

        public IMessagePackFormatter<T>? GetFormatter<T>()
        {
            if (typeof(T) == typeof(GmStoreCatalogGetRequest))
            {
                // The cast goes through object because the compiler cannot prove that the concrete
                // formatter is an IMessagePackFormatter<T> for a generic T; the typeof test just
                // above makes it hold at run time.
                return (IMessagePackFormatter<T>)(object)GmStoreCatalogGetRequestFormatter.Instance;
            }

            if (typeof(T) == typeof(GmStoreCatalogGetResponse))
            {
                return (IMessagePackFormatter<T>)(object)GmStoreCatalogGetResponseFormatter.Instance;
            }

            if (typeof(T) == typeof(GmStoreCatalogAddRequest))
            {
                return (IMessagePackFormatter<T>)(object)GmStoreCatalogAddRequestFormatter.Instance;
            }

            if (typeof(T) == typeof(GmStoreCatalogRemoveRequest))
            {
                return (IMessagePackFormatter<T>)(object)GmStoreCatalogRemoveRequestFormatter.Instance;
            }

            if (typeof(T) == typeof(GmStoreCatalogMutateResponse))
            {
                return (IMessagePackFormatter<T>)(object)GmStoreCatalogMutateResponseFormatter.Instance;
            }

            if (typeof(T) == typeof(GmStructureSpawnRequest))
            {
                return (IMessagePackFormatter<T>)(object)GmStructureSpawnRequestFormatter.Instance;
            }

            if (typeof(T) == typeof(GmStructureSpawnResponse))
            {
                return (IMessagePackFormatter<T>)(object)GmStructureSpawnResponseFormatter.Instance;
            }

            if (typeof(T) == typeof(GmStructureDespawnRequest))
            {
                return (IMessagePackFormatter<T>)(object)GmStructureDespawnRequestFormatter.Instance;
            }

            if (typeof(T) == typeof(GmStructureDespawnResponse))
            {
                return (IMessagePackFormatter<T>)(object)GmStructureDespawnResponseFormatter.Instance;
            }

            if (typeof(T) == typeof(GmCheatsGetRequest))
            {
                return (IMessagePackFormatter<T>)(object)GmCheatsGetRequestFormatter.Instance;
            }

            if (typeof(T) == typeof(GmCheatsSetRequest))
            {
                return (IMessagePackFormatter<T>)(object)GmCheatsSetRequestFormatter.Instance;
            }

            if (typeof(T) == typeof(GmCheatsResponse))
            {
                return (IMessagePackFormatter<T>)(object)GmCheatsResponseFormatter.Instance;
            }

            if (typeof(T) == typeof(GmUserSearchRequest))
            {
                return (IMessagePackFormatter<T>)(object)GmUserSearchRequestFormatter.Instance;
            }

            if (typeof(T) == typeof(GmUserSearchResponse))
            {
                return (IMessagePackFormatter<T>)(object)GmUserSearchResponseFormatter.Instance;
            }

            // Element DTOs are registered here as well as whole messages, so their formatters can
            // also be found through the resolver.
            if (typeof(T) == typeof(GmUserSearchResultDto))
            {
                return (IMessagePackFormatter<T>)(object)GmUserSearchResultDtoFormatter.Instance;
            }

            if (typeof(T) == typeof(GmUserActionRequest))
            {
                return (IMessagePackFormatter<T>)(object)GmUserActionRequestFormatter.Instance;
            }

            if (typeof(T) == typeof(GmUserActionResponse))
            {
                return (IMessagePackFormatter<T>)(object)GmUserActionResponseFormatter.Instance;
            }

            // Spawn-table administration
            if (typeof(T) == typeof(DropTableEntryDto))
            {
                return (IMessagePackFormatter<T>)(object)DropTableEntryDtoFormatter.Instance;
            }

            if (typeof(T) == typeof(DropTableDto))
            {
                return (IMessagePackFormatter<T>)(object)DropTableDtoFormatter.Instance;
            }

            if (typeof(T) == typeof(EntityTemplateDto))
            {
                return (IMessagePackFormatter<T>)(object)EntityTemplateDtoFormatter.Instance;
            }

            if (typeof(T) == typeof(GmDropTablesGetRequest))
            {
                return (IMessagePackFormatter<T>)(object)GmDropTablesGetRequestFormatter.Instance;
            }

            if (typeof(T) == typeof(GmDropTablesGetResponse))
            {
                return (IMessagePackFormatter<T>)(object)GmDropTablesGetResponseFormatter.Instance;
            }

            if (typeof(T) == typeof(GmDropTableSaveRequest))
            {
                return (IMessagePackFormatter<T>)(object)GmDropTableSaveRequestFormatter.Instance;
            }

            if (typeof(T) == typeof(GmDropTableSaveResponse))
            {
                return (IMessagePackFormatter<T>)(object)GmDropTableSaveResponseFormatter.Instance;
            }

            if (typeof(T) == typeof(GmDropTableDeleteRequest))
            {
                return (IMessagePackFormatter<T>)(object)GmDropTableDeleteRequestFormatter.Instance;
            }

            if (typeof(T) == typeof(GmDropTableDeleteResponse))
            {
                return (IMessagePackFormatter<T>)(object)GmDropTableDeleteResponseFormatter.Instance;
            }

            if (typeof(T) == typeof(GmEntityTemplatesGetRequest))
            {
                return (IMessagePackFormatter<T>)(object)GmEntityTemplatesGetRequestFormatter.Instance;
            }

            if (typeof(T) == typeof(GmEntityTemplatesGetResponse))
            {
                return (IMessagePackFormatter<T>)(object)GmEntityTemplatesGetResponseFormatter.Instance;
            }

            if (typeof(T) == typeof(GmEntityTemplateSaveRequest))
            {
                return (IMessagePackFormatter<T>)(object)GmEntityTemplateSaveRequestFormatter.Instance;
            }

            if (typeof(T) == typeof(GmEntityTemplateSaveResponse))
            {
                return (IMessagePackFormatter<T>)(object)GmEntityTemplateSaveResponseFormatter.Instance;
            }

            if (typeof(T) == typeof(GmEntityTemplateDeleteRequest))
            {
                return (IMessagePackFormatter<T>)(object)GmEntityTemplateDeleteRequestFormatter.Instance;
            }

            if (typeof(T) == typeof(GmEntityTemplateDeleteResponse))
            {
                return (IMessagePackFormatter<T>)(object)GmEntityTemplateDeleteResponseFormatter.Instance;
            }

            if (typeof(T) == typeof(GmEntitySpawnRequest))
            {
                return (IMessagePackFormatter<T>)(object)GmEntitySpawnRequestFormatter.Instance;
            }

            if (typeof(T) == typeof(GmEntitySpawnResponse))
            {
                return (IMessagePackFormatter<T>)(object)GmEntitySpawnResponseFormatter.Instance;
            }

            // Creative inventory
            if (typeof(T) == typeof(GmCreativeGiveItemRequest))
            {
                return (IMessagePackFormatter<T>)(object)GmCreativeGiveItemRequestFormatter.Instance;
            }

            if (typeof(T) == typeof(GmCreativeGiveItemResponse))
            {
                return (IMessagePackFormatter<T>)(object)GmCreativeGiveItemResponseFormatter.Instance;
            }

            // Null is MessagePack's signal that this resolver does not handle T, so a composite
            // resolver goes on to the next one; with this resolver alone, serializing any other
            // type fails.
            return null;
        }
    }

    /// <summary>
    /// Hands Guid values to whatever Guid formatter options.Resolver supplies, so their wire format
    /// follows the configured resolver; GetFormatterWithVerify throws if that resolver has none.
    /// </summary>
    internal static class GmControlGuidCodec
    {
        public static void Write(ref MessagePackWriter writer, Guid value, MessagePackSerializerOptions options) =>
            options.Resolver.GetFormatterWithVerify<Guid>().Serialize(ref writer, value, options);

        public static Guid Read(ref MessagePackReader reader, MessagePackSerializerOptions options) =>
            options.Resolver.GetFormatterWithVerify<Guid>().Deserialize(ref reader, options);
    }

    internal static class GmControlListingsCodec
    {
        /// <summary>
        /// Writes nil for a null list; otherwise it writes an array header with the count, then
        /// each element through StoreListingDtoFormatter.
        /// </summary>
        public static void Write(ref MessagePackWriter w, List<StoreListingDto>? list, MessagePackSerializerOptions o)
        {
            if (list is null)
            {
                w.WriteNil();
                return;
            }

            // The header count is taken from list.Count before the loop, and it must equal the
            // number of elements written after it.
            w.WriteArrayHeader(list.Count);
            foreach (var item in list)
            {
                StoreListingDtoFormatter.Instance.Serialize(ref w, item, o);
            }
        }

        /// <summary>
        /// Nil reads back as an empty list rather than null, so a null passed to Write comes out as
        /// an empty list; otherwise the header count sets both the capacity and the number of
        /// listings read, e.g. a header of 3 reads exactly three.
        /// </summary>
        public static List<StoreListingDto> Read(ref MessagePackReader r, MessagePackSerializerOptions o)
        {
            if (r.TryReadNil())
            {
                return new List<StoreListingDto>();
            }

            var len = r.ReadArrayHeader();
            var list = new List<StoreListingDto>(len);
            for (var i = 0; i < len; i++)
            {
                list.Add(StoreListingDtoFormatter.Instance.Deserialize(ref r, o));
            }

            return list;
        }
    }

    /// <summary>
    /// Encodes the request as a one-element array holding ServiceProviderId; Serialize and
    /// Deserialize must keep that position in step.
    /// </summary>
    internal sealed class GmStoreCatalogGetRequestFormatter : IMessagePackFormatter<GmStoreCatalogGetRequest>
    {
        public static readonly GmStoreCatalogGetRequestFormatter Instance = new();

        public void Serialize(ref MessagePackWriter w, GmStoreCatalogGetRequest v, MessagePackSerializerOptions o)
        {
            // The header length of 1 must match the number of values written after it.
            w.WriteArrayHeader(1);
            w.Write(v.ServiceProviderId);
        }

        public GmStoreCatalogGetRequest Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
        {
            // Reading the header moves past it, and its count is not used; the first element is
            // then taken as ServiceProviderId.
            r.ReadArrayHeader();
            // A nil on the wire reads as null, and the ! only silences the nullable warning; it
            // does not replace null with a value.
            return new GmStoreCatalogGetRequest { ServiceProviderId = r.ReadString()! };
        }
    }
}
