/*
 * Announces that a player disconnected, with the player id and a reason string.
 */
using MessagePack;

namespace VelteDor.Shared.Protocol.Messages
{
    [MessagePackObject]
    public class DisconnectNotify
    {
        [Key(0)] public int PlayerId { get; set; }
        [Key(1)] public string Reason { get; set; } = string.Empty;
    }
}
