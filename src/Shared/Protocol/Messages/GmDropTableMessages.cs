/*
 * Defines the MessagePack types a game-master client uses to list, save and delete drop tables and
 * entity templates, and to spawn an entity from a template. A drop table nests its entries, while
 * an entity template refers to a table only by the DropTableId string, so the two are linked by id
 * and not by object. Save and delete responses return a list of the same DTOs as the matching get
 * response, beside Success, Error and Denied.
 */
using System.Collections.Generic;
using MessagePack;

namespace VelteDor.Shared.Protocol.Messages
{
    /// <summary>
    /// One row of a drop table: an item that drops with DropChance, in MinQuantity..MaxQuantity units.
    /// </summary>
    [MessagePackObject]
    public class DropTableEntryDto
    {
        [Key(0)] public long EntryId { get; set; }
        /// <summary>
        /// A new entry starts with ExecutionMode "Loot" unless the sender sets another string.
        /// </summary>
        [Key(1)] public string ExecutionMode { get; set; } = "Loot";
        [Key(2)] public int ItemId { get; set; }
        /// <summary>
        /// Nothing in this type bounds DropChance or orders MinQuantity against MaxQuantity.
        /// </summary>
        [Key(3)] public float DropChance { get; set; }
        [Key(4)] public int MinQuantity { get; set; }
        [Key(5)] public int MaxQuantity { get; set; }
    }

    /// <summary>
    /// A named drop table rolled RollCount times when its entity is destroyed.
    /// </summary>
    [MessagePackObject]
    public class DropTableDto
    {
        [Key(0)] public string DropTableId { get; set; }
        [Key(1)] public string Description { get; set; }
        /// <summary>
        /// A byte, so RollCount holds 0 to 255; a value of 300 cannot be expressed.
        /// </summary>
        [Key(2)] public byte RollCount { get; set; }
        [Key(3)] public List<DropTableEntryDto> Entries { get; set; } = new List<DropTableEntryDto>();
    }

    /// <summary>
    /// A spawnable entity template: ship DNA, stat overrides, drop table, behaviour and ammunition.
    /// </summary>
    [MessagePackObject]
    public class EntityTemplateDto
    {
        [Key(0)] public string EntityId { get; set; }
        [Key(1)] public string Name { get; set; }
        [Key(2)] public string Description { get; set; }
        [Key(3)] public string DropTableId { get; set; }
        /// <summary>
        /// DNA and stat overrides travel as JSON text, not typed fields, so MessagePack does not
        /// check their shape.
        /// </summary>
        [Key(4)] public string DnaTemplateJson { get; set; }
        [Key(5)] public string OverriddenStatsJson { get; set; }
        /// <summary>
        /// A new template starts with Behavior "Defensive" and CombatStyle "FullLaser" unless the
        /// sender sets other strings.
        /// </summary>
        [Key(6)] public string Behavior { get; set; } = "Defensive";
        /// <summary>
        /// A list of ints, empty on a new template.
        /// </summary>
        [Key(7)] public List<int> AmmoInventory { get; set; } = new List<int>();
        [Key(8)] public string CombatStyle { get; set; } = "FullLaser";
    }

    /// <summary>
    /// Carries no fields; the message type alone is the request.
    /// </summary>
    [MessagePackObject]
    public class GmDropTablesGetRequest { }

    [MessagePackObject]
    public class GmDropTablesGetResponse
    {
        [Key(0)] public List<DropTableDto> Tables { get; set; } = new List<DropTableDto>();
        [Key(1)] public string Error { get; set; }
        [Key(2)] public bool Denied { get; set; }
    }

    [MessagePackObject]
    public class GmDropTableSaveRequest
    {
        [Key(0)] public DropTableDto Table { get; set; }
    }

    [MessagePackObject]
    public class GmDropTableSaveResponse
    {
        [Key(0)] public bool Success { get; set; }
        [Key(1)] public string Error { get; set; }
        [Key(2)] public bool Denied { get; set; }
        [Key(3)] public List<DropTableDto> Tables { get; set; } = new List<DropTableDto>();
    }

    [MessagePackObject]
    public class GmDropTableDeleteRequest
    {
        [Key(0)] public string DropTableId { get; set; }
    }

    [MessagePackObject]
    public class GmDropTableDeleteResponse
    {
        [Key(0)] public bool Success { get; set; }
        [Key(1)] public string Error { get; set; }
        [Key(2)] public bool Denied { get; set; }
        [Key(3)] public List<DropTableDto> Tables { get; set; } = new List<DropTableDto>();
    }

    [MessagePackObject]
    public class GmEntityTemplatesGetRequest { }

    [MessagePackObject]
    public class GmEntityTemplatesGetResponse
    {
        [Key(0)] public List<EntityTemplateDto> Templates { get; set; } = new List<EntityTemplateDto>();
        [Key(1)] public string Error { get; set; }
        [Key(2)] public bool Denied { get; set; }
    }

    [MessagePackObject]
    public class GmEntityTemplateSaveRequest
    {
        [Key(0)] public EntityTemplateDto Template { get; set; }
    }

    [MessagePackObject]
    public class GmEntityTemplateSaveResponse
    {
        [Key(0)] public bool Success { get; set; }
        [Key(1)] public string Error { get; set; }
        [Key(2)] public bool Denied { get; set; }
        [Key(3)] public List<EntityTemplateDto> Templates { get; set; } = new List<EntityTemplateDto>();
    }

    [MessagePackObject]
    public class GmEntityTemplateDeleteRequest
    {
        [Key(0)] public string EntityId { get; set; }
    }

    [MessagePackObject]
    public class GmEntityTemplateDeleteResponse
    {
        [Key(0)] public bool Success { get; set; }
        [Key(1)] public string Error { get; set; }
        [Key(2)] public bool Denied { get; set; }
        [Key(3)] public List<EntityTemplateDto> Templates { get; set; } = new List<EntityTemplateDto>();
    }

    /// <summary>
    /// Client → server: spawn an entity from a template at Position for a life cycle, respawning
    /// after RespawnDelayMinutes.
    /// </summary>
    [MessagePackObject]
    public class GmEntitySpawnRequest
    {
        [Key(0)] public string TemplateId { get; set; }
        [Key(1)] public Vec3f Position { get; set; }
        /// <summary>
        /// Minutes are floats, so a fractional value works: 0.5 is 30 seconds.
        /// </summary>
        [Key(2)] public float LifeCycleMinutes { get; set; }
        [Key(3)] public float RespawnDelayMinutes { get; set; }
    }

    [MessagePackObject]
    public class GmEntitySpawnResponse
    {
        [Key(0)] public bool Success { get; set; }
        [Key(1)] public int EntityId { get; set; }
        [Key(2)] public string Error { get; set; }
        [Key(3)] public bool Denied { get; set; }
    }
}
