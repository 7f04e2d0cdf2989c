/*
 * Wire message for one weapon shot: attacker, target, ammo definition, a single origin or an array
 * of them, and the target position.
 */
using MessagePack;

namespace VelteDor.Shared.Protocol.Messages
{
    [MessagePackObject]
    public class WeaponShotBroadcast
    {
        [Key(0)]
        public int AttackerPlayerId { get; set; }

        [Key(1)]
        public int TargetEntityId { get; set; }

        [Key(2)]
        public int AmmoDefinitionId { get; set; }

        [Key(3)]
        public Vec3f Origin { get; set; }

        /// <summary>
        /// Has no default, so it is null unless the sender fills it.
        /// </summary>
        [Key(4)]
        public Vec3f[] Origins { get; set; }

        [Key(5)]
        public Vec3f TargetPosition { get; set; }
    }
}
