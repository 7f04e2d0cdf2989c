/*
 * Defines the GM store catalog editor messages as MessagePack keyed arrays: fetch a service
 * provider's listings, add a listing with price and units, or remove one by definition. Add and
 * remove share a single mutate response that returns a Listings list along with Success, so a
 * caller can refresh from the reply without sending a new get request. Each response has a Denied
 * flag beside Error.
 */
using System.Collections.Generic;
using MessagePack;

namespace VelteDor.Shared.Protocol.Messages
{
    // ---------------------------------------------------------------------
    // GM store catalog editor. Administrative only - autoItems on a
    // listing remain inert until the service-stack upgrade contract consumes
    // the generic state exposed here.
    // ---------------------------------------------------------------------

    [MessagePackObject]
    public class GmStoreCatalogGetRequest
    {
        [Key(0)] public string ServiceProviderId { get; set; } = string.Empty;
    }

    [MessagePackObject]
    public class GmStoreCatalogGetResponse
    {
        [Key(0)] public string               ServiceProviderId { get; set; } = string.Empty;
        [Key(1)] public List<StoreListingDto> Listings         { get; set; } = new List<StoreListingDto>();
        [Key(2)] public string               Error             { get; set; } = string.Empty;
        /// <summary>
        /// Denied is kept apart from Error, so a refused request can be told apart from a failed
        /// lookup.
        /// </summary>
        [Key(3)] public bool                 Denied            { get; set; }
    }

    [MessagePackObject]
    public class GmStoreCatalogAddRequest
    {
        [Key(0)] public string ServiceProviderId { get; set; } = string.Empty;
        [Key(1)] public int    DefinitionId     { get; set; }
        [Key(2)] public int    PriceCredits     { get; set; }
        /// <summary>
        /// Starts at 1, so an add that does not set Units lists a single unit.
        /// </summary>
        [Key(3)] public int    Units            { get; set; } = 1;
    }

    [MessagePackObject]
    public class GmStoreCatalogRemoveRequest
    {
        [Key(0)] public string ServiceProviderId { get; set; } = string.Empty;
        /// <summary>
        /// The listing is named only by provider and definition id; no price or units are sent for
        /// a removal.
        /// </summary>
        [Key(1)] public int    DefinitionId     { get; set; }
    }

    [MessagePackObject]
    public class GmStoreCatalogMutateResponse
    {
        [Key(0)] public bool                  Success           { get; set; }
        [Key(1)] public string                Error             { get; set; } = string.Empty;
        [Key(2)] public string                ServiceProviderId { get; set; } = string.Empty;
        [Key(3)] public List<StoreListingDto> Listings          { get; set; } = new List<StoreListingDto>();
        [Key(4)] public bool                  Denied            { get; set; }
    }
}
