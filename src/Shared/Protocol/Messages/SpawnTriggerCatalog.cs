/*
 * Defines the spawn-trigger catalog exchange: an empty request with no fields, and a response
 * holding trigger entries (id, display name, description), an error string and a Denied flag.
 */
using System.Collections.Generic;
using MessagePack;

namespace VelteDor.Shared.Protocol.Messages
{
    [MessagePackObject]
    public class SpawnTriggerCatalogEntryDto
    {
        [Key(0)] public string TriggerId { get; set; } = string.Empty;
        [Key(1)] public string DisplayName { get; set; } = string.Empty;
        [Key(2)] public string Description { get; set; } = string.Empty;
    }

    [MessagePackObject]
    public class SpawnTriggerCatalogGetRequest
    {
    }

    [MessagePackObject]
    public class SpawnTriggerCatalogGetResponse
    {
        /// <summary>
        /// Starts empty, so a denied or failed response still sends an empty list rather than nil.
        /// </summary>
        [Key(0)] public List<SpawnTriggerCatalogEntryDto> Triggers { get; set; } = new List<SpawnTriggerCatalogEntryDto>();
        [Key(1)] public string Error { get; set; } = string.Empty;

        /// <summary>
        /// True when the server refuses to serve the catalog.
        /// </summary>
        [Key(2)] public bool Denied { get; set; }
    }
}
