/*
 * Message carrying item definitions and a count, serialized with MessagePack using integer keys.
 */
using System.Collections.Generic;
using MessagePack;
using VelteDor.Shared.Items;

namespace VelteDor.Shared.Protocol.Messages;

[MessagePackObject]
public class ItemDefinitionsList
{
    [Key(0)]
    public int TotalCount { get; set; }

    /// <summary>
    /// Starts as an empty list, so a new instance has no null Items.
    /// </summary>
    [Key(1)]
    public List<ItemDefinition> Items { get; set; } = new List<ItemDefinition>();
}
