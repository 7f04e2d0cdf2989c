/*
 * Defines the MessagePack request and response types for game-master tools: structure spawn and
 * despawn, cheat flags, account search and actions, creative item grants, update status and server
 * listing settings. Every response pairs a Denied flag with an Error string beside its payload.
 * Every type uses integer keys, so fields travel as positional array elements, and a key number
 * must stay fixed once peers read it.
 */
using System;
using System.Collections.Generic;
using MessagePack;

namespace VelteDor.Shared.Protocol.Messages
{
    /// <summary>
    /// Server → client answer to GmStructureSpawnRequest. Denied is set when the session lacks the role.
    /// </summary>
    [MessagePackObject]
    public class GmStructureSpawnResponse
    {
        /// <summary>
        /// Success, Denied and Error are separate fields, so a false Success can come with Denied
        /// set, with an Error text, or with both.
        /// </summary>
        [Key(0)] public bool Success { get; set; }
        [Key(1)] public int EntityId { get; set; }
        [Key(2)] public string Error { get; set; }
        [Key(3)] public bool Denied { get; set; }
    }

    /// <summary>
    /// Client → server: remove a GM structure.
    /// </summary>
    [MessagePackObject]
    public class GmStructureDespawnRequest
    {
        /// <summary>
        /// The same int entity id that GmStructureSpawnResponse.EntityId returns.
        /// </summary>
        [Key(0)] public int EntityId { get; set; }
    }

    [MessagePackObject]
    public class GmStructureDespawnResponse
    {
        [Key(0)] public bool Success { get; set; }
        [Key(1)] public string Error { get; set; }
        [Key(2)] public bool Denied { get; set; }
    }

    /// <summary>
    /// Carries no fields; asks for the session's GM cheat flags.
    /// </summary>
    [MessagePackObject]
    public class GmCheatsGetRequest { }

    /// <summary>
    /// EnabledFlags is the whole GmCheatFlags value to set; nothing in the type marks single flags
    /// to add or remove.
    /// </summary>
    [MessagePackObject]
    public class GmCheatsSetRequest
    {
        [Key(0)] public GmCheatFlags EnabledFlags { get; set; }
    }

    /// <summary>
    /// Server → client: the cheat flags now in force (answer to both the get and the set request).
    /// </summary>
    [MessagePackObject]
    public class GmCheatsResponse
    {
        [Key(0)] public GmCheatFlags EnabledFlags { get; set; }
        [Key(1)] public bool Denied { get; set; }
        [Key(2)] public string Error { get; set; }
    }

    [MessagePackObject]
    public class GmUserSearchRequest
    {
        [Key(0)] public string Query { get; set; }
    }

    [MessagePackObject]
    public class GmUserSearchResponse
    {
        /// <summary>
        /// Starts as an empty list, so a response built without results carries an empty array
        /// rather than nil.
        /// </summary>
        [Key(0)] public List<GmUserSearchResultDto> Results { get; set; } = new List<GmUserSearchResultDto>();
        [Key(1)] public string Error { get; set; }
        [Key(2)] public bool Denied { get; set; }
    }

    /// <summary>
    /// One account found by a GM user search.
    /// </summary>
    [MessagePackObject]
    public class GmUserSearchResultDto
    {
        [Key(0)] public Guid AccountId { get; set; }
        [Key(1)] public string Username { get; set; }
        [Key(2)] public string DisplayName { get; set; }
        /// <summary>
        /// Role and Status travel as raw ints, not enums, so the wire accepts any int value and the
        /// reader must map it.
        /// </summary>
        [Key(3)] public int Role { get; set; }
        [Key(4)] public int Status { get; set; }
        [Key(5)] public bool IsOnline { get; set; }
        [Key(6)] public long RoleExpiresAtUnixMs { get; set; }
    }

    [MessagePackObject]
    public class GmUserActionRequest
    {
        [Key(0)] public Guid TargetAccountId { get; set; }
        /// <summary>
        /// TargetRole and DurationDays are serialized whatever the Action is; an action that needs
        /// neither carries their zero defaults.
        /// </summary>
        [Key(1)] public GmUserActionType Action { get; set; }
        [Key(2)] public string Reason { get; set; }
        [Key(3)] public int TargetRole { get; set; }
        [Key(4)] public int DurationDays { get; set; }
    }

    [MessagePackObject]
    public class GmUserActionResponse
    {
        [Key(0)] public bool Success { get; set; }
        [Key(1)] public string Error { get; set; }
        [Key(2)] public bool Denied { get; set; }
        [Key(3)] public string Message { get; set; }
    }

    /// <summary>
    /// Client → server: put Units of an item definition into a storage (creative mode).
    /// </summary>
    [MessagePackObject]
    public class GmCreativeGiveItemRequest
    {
        [Key(0)] public int DefinitionId { get; set; }
        [Key(1)] public int Units { get; set; }
        [Key(2)] public string TargetStorageId { get; set; }
        /// <summary>
        /// The response has no RequestId field; it echoes DefinitionId, Units and StorageId
        /// instead, which a client can match against this request.
        /// </summary>
        [Key(3)] public Guid RequestId { get; set; }
    }

    [MessagePackObject]
    public class GmCreativeGiveItemResponse
    {
        [Key(0)] public bool Success { get; set; }
        [Key(1)] public bool Denied { get; set; }
        [Key(2)] public string Error { get; set; }
        [Key(3)] public int DefinitionId { get; set; }
        [Key(4)] public int Units { get; set; }
        [Key(5)] public string StorageId { get; set; }
    }

    /// <summary>
    /// Carries no fields; asks for the server's version and update status.
    /// </summary>
    [MessagePackObject]
    public class GmUpdateStatusRequest { }

    [MessagePackObject]
    public class GmUpdateStatusResponse
    {
        [Key(0)] public bool Denied { get; set; }
        [Key(1)] public string Error { get; set; }
        [Key(2)] public string Version { get; set; }
        [Key(3)] public string Built { get; set; }
        [Key(4)] public string Channel { get; set; }
        /// <summary>
        /// PendingSql and AppliedSql have no initializer, so they are null unless the server fills
        /// them, unlike the list fields in other responses.
        /// </summary>
        [Key(5)] public string[] PendingSql { get; set; }
        [Key(6)] public string[] AppliedSql { get; set; }
        [Key(7)] public string LatestVersion { get; set; }
        [Key(8)] public bool UpdateAvailable { get; set; }
        [Key(9)] public string UpdateCheckError { get; set; }
    }

    /// <summary>
    /// Client → server: read (Apply false) or change the server's listing settings.
    /// </summary>
    [MessagePackObject]
    public class GmServerSettingsRequest
    {
        /// <summary>
        /// The other fields are serialized even when Apply is false, carrying whatever values the
        /// client left in them.
        /// </summary>
        [Key(0)] public bool Apply { get; set; }
        [Key(1)] public string Name { get; set; }
        [Key(2)] public string Tags { get; set; }
        [Key(3)] public bool Published { get; set; }
        [Key(4)] public bool Register { get; set; }
        [Key(5)] public string PublicUrl { get; set; }
        [Key(6)] public bool Recheck { get; set; }
        [Key(7)] public bool GatesOpen { get; set; }
        [Key(8)] public int MaxPlayers { get; set; }
    }

    [MessagePackObject]
    public class GmServerSettingsResponse
    {
        [Key(0)] public bool Denied { get; set; }
        [Key(1)] public string Error { get; set; }
        [Key(2)] public bool Available { get; set; }
        [Key(3)] public string Name { get; set; }
        [Key(4)] public string Tags { get; set; }
        [Key(5)] public bool Published { get; set; }
        [Key(6)] public bool Register { get; set; }
        [Key(7)] public string PublicUrl { get; set; }
        [Key(8)] public string JoinCode { get; set; }
        [Key(9)] public string Address { get; set; }
        [Key(10)] public int GatewayPort { get; set; }
        [Key(11)] public bool Registered { get; set; }
        [Key(12)] public string ConnectionDetail { get; set; }
        [Key(13)] public bool GatesOpen { get; set; }
        [Key(14)] public string Capacity { get; set; }
        [Key(15)] public int MaxPlayers { get; set; }
        [Key(16)] public bool CanChooseLimit { get; set; }
    }
}
