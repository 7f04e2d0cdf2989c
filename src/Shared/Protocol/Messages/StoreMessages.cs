/*
 * Defines store traffic with a service provider: a catalog request and its listing response,
 * single-item purchases, single sells and batch sells. Purchase packets use Guid request ids,
 * while sell packets use string request ids. Each result reports success or an error. Buy and
 * single-sell results also report the definition and units, and sell results report credits
 * granted.
 */
using System.Collections.Generic;
using MessagePack;

namespace VelteDor.Shared.Protocol.Messages
{
    [MessagePackObject]
    public class StoreCatalogRequest
    {
        [Key(0)] public string ServiceProviderId { get; set; } = string.Empty;
    }

    [MessagePackObject]
    public class StoreListingDto
    {
        [Key(0)] public int DefinitionId { get; set; }
        [Key(1)] public int PriceCredits { get; set; }
        /// <summary>
        /// Defaults to 1 when not set; PriceCredits is a whole number of credits.
        /// </summary>
        [Key(2)] public int Units { get; set; } = 1;
    }

    [MessagePackObject]
    public class StoreCatalogResponse
    {
        [Key(0)] public string ServiceProviderId { get; set; } = string.Empty;
        [Key(1)] public List<StoreListingDto> Listings { get; set; } = new List<StoreListingDto>();
        /// <summary>
        /// No initializer, so Error is null on a new response until it is set.
        /// </summary>
        [Key(2)] public string Error { get; set; }
    }

    [MessagePackObject]
    public class PurchaseStoreItemPacket
    {
        [Key(0)] public string ServiceProviderId { get; set; } = string.Empty;
        [Key(1)] public int DefinitionId { get; set; }
        /// <summary>
        /// Defaults to 1, so a purchase packet built without Units asks for one unit.
        /// </summary>
        [Key(2)] public int Units { get; set; } = 1;
        /// <summary>
        /// A Guid here, while the sell packets below use string request ids.
        /// </summary>
        [Key(3)] public System.Guid RequestId { get; set; }
    }

    [MessagePackObject]
    public class PurchaseStoreItemResult
    {
        [Key(0)] public bool Success { get; set; }
        /// <summary>
        /// Null on a new result until set, like StoreCatalogResponse.Error.
        /// </summary>
        [Key(1)] public string Error { get; set; }
        [Key(2)] public System.Guid RequestId { get; set; }
        [Key(3)] public int DefinitionId { get; set; }
        [Key(4)] public int Units { get; set; }
    }

    /// <summary>Sell stack to store; proceeds go to current ship credits.</summary>
    [MessagePackObject]
    public class SellStoreItemPacket
    {
        [Key(0)] public string ServiceProviderId { get; set; } = string.Empty;
        [Key(1)] public string SourceStorageId { get; set; } = string.Empty;
        [Key(2)] public string StackInstanceId { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to 1, so a sell without Units moves one unit from the stack.
        /// </summary>
        [Key(3)] public int Units { get; set; } = 1;
        /// <summary>Echoed back so the client drops its in-flight lock for this request.</summary>
        [Key(4)] public string RequestId { get; set; } = string.Empty;
    }

    [MessagePackObject]
    public class SellStoreItemResult
    {
        [Key(0)] public bool Success { get; set; }
        [Key(1)] public string Error { get; set; }
        /// <summary>
        /// A string, matching the type of SellStoreItemPacket.RequestId.
        /// </summary>
        [Key(2)] public string RequestId { get; set; } = string.Empty;
        [Key(3)] public int DefinitionId { get; set; }
        [Key(4)] public int Units { get; set; }
        [Key(5)] public int CreditsGranted { get; set; }
    }

    [MessagePackObject]
    public class SellStoreItemLineDto
    {
        [Key(0)] public string SourceStorageId { get; set; } = string.Empty;
        [Key(1)] public string StackInstanceId { get; set; } = string.Empty;
        /// <summary>
        /// Each line names a stack in a source storage and how many units to sell from it,
        /// defaulting to 1.
        /// </summary>
        [Key(2)] public int Units { get; set; } = 1;
    }

    /// <summary>Many sells in one request (batch UI confirm).</summary>
    [MessagePackObject]
    public class SellStoreItemsBatchPacket
    {
        [Key(0)] public string ServiceProviderId { get; set; } = string.Empty;
        [Key(1)] public string RequestId { get; set; } = string.Empty;
        /// <summary>
        /// Starts empty, so an unpopulated batch sends an empty list rather than nil.
        /// </summary>
        [Key(2)] public List<SellStoreItemLineDto> Items { get; set; } = new List<SellStoreItemLineDto>();
        /// <summary>Batch highlight total expected by the client.</summary>
        [Key(3)] public int ExpectedCredits { get; set; }
    }

    [MessagePackObject]
    public class SellStoreItemsBatchResult
    {
        [Key(0)] public bool Success { get; set; }
        [Key(1)] public string Error { get; set; }
        [Key(2)] public string RequestId { get; set; } = string.Empty;
        [Key(3)] public int CreditsGranted { get; set; }
        /// <summary>
        /// A count of stacks sold, reported separately from the CreditsGranted total.
        /// </summary>
        [Key(4)] public int StacksSold { get; set; }
    }
}
