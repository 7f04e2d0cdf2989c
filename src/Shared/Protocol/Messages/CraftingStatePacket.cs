/*
 * Defines the crafting messages as MessagePack keyed arrays: a request for the crafting state, the
 * state itself, and request/response pairs for starting research and for crafting a module. The
 * state lists unlocked module definitions plus a single active research item with its completion
 * time. ResearchStartResponse embeds a full state, so one reply carries both the outcome and the
 * updated unlocks.
 */
using System.Collections.Generic;
using MessagePack;

namespace VelteDor.Shared.Protocol.Messages
{
    /// <summary>
    /// RequestId is client-chosen correlation metadata; the router uses MessageId
    /// until a separate raw response stream is plumbed through.
    /// </summary>
    [MessagePackObject]
    public class CraftingStateRequest
    {
        [Key(0)] public string RequestId { get; set; } = string.Empty;
    }

    /// <summary>
    /// Character crafting authority.
    /// </summary>
    [MessagePackObject]
    public class CraftingStatePacket
    {
        [Key(0)] public long ServerTimeMsUtc { get; set; }
        /// <summary>
        /// Starts as an empty list, so a freshly built state serializes an empty array rather than
        /// nil.
        /// </summary>
        [Key(1)] public List<int> UnlockedModuleDefinitionIds { get; set; } = new List<int>();
        [Key(2)] public int ActiveResearchModuleDefinitionId { get; set; }
        [Key(3)] public long ActiveResearchCompletionMsUtc { get; set; }
        [Key(4)] public string ErrorMessage { get; set; } = string.Empty;
    }

    [MessagePackObject]
    public class ResearchStartRequest
    {
        [Key(0)] public string RequestId { get; set; } = string.Empty;
        /// <summary>
        /// Research is started from a stack instance id, while CraftModuleRequest names the module
        /// definition id directly.
        /// </summary>
        [Key(1)] public string StackInstanceId { get; set; } = string.Empty;
        [Key(2)] public string ServiceProviderId { get; set; } = string.Empty;
    }

    [MessagePackObject]
    public class ResearchStartResponse
    {
        [Key(0)] public bool Success { get; set; }
        [Key(1)] public string RequestId { get; set; } = string.Empty;
        [Key(2)] public string ErrorMessage { get; set; } = string.Empty;
        /// <summary>
        /// Starts as an empty state, so a freshly built response has a non-null State even when the
        /// start failed.
        /// </summary>
        [Key(3)] public CraftingStatePacket State { get; set; } = new CraftingStatePacket();
    }

    [MessagePackObject]
    public class CraftModuleRequest
    {
        [Key(0)] public string RequestId { get; set; } = string.Empty;
        [Key(1)] public int ModuleDefinitionId { get; set; }
        [Key(2)] public string ServiceProviderId { get; set; } = string.Empty;
        [Key(3)] public int ScaleIndex { get; set; } = 1;
    }

    [MessagePackObject]
    public class CraftModuleResponse
    {
        [Key(0)] public bool Success { get; set; }
        [Key(1)] public string RequestId { get; set; } = string.Empty;
        [Key(2)] public string ErrorMessage { get; set; } = string.Empty;
    }
}
