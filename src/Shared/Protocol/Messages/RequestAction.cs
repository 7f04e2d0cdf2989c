/*
 * Defines the client-to-server action request: a player id, a free-form action name string and an
 * optional target position.
 */
using MessagePack;

namespace VelteDor.Shared.Protocol.Messages
{
    /// <summary>
    /// Client → server request.
    /// </summary>
    [MessagePackObject]
    public class RequestAction
    {
        [Key(0)] public int PlayerId { get; set; }
        [Key(1)] public string ActionType { get; set; } = string.Empty;
        /// <summary>
        /// Nullable, so it is null when an action has no target point.
        /// </summary>
        [Key(2)] public Vec3f? TargetPosition { get; set; }
    }
}
