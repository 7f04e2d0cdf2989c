/*
 * Wire message naming a target player and the attacking entity's id and display name.
 */
using MessagePack;

namespace VelteDor.Shared.Protocol.Messages
{
    [MessagePackObject]
    public class UnderAttackNotify
    {
        [Key(0)]
        public int TargetPlayerId { get; set; }

        [Key(1)]
        public int AttackerEntityId { get; set; }

        [Key(2)]
        public string AttackerName { get; set; } = string.Empty;
    }
}
