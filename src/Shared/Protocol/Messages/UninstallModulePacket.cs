/*
 * Wire message asking to remove a module by prefab name at a target position and rotation, through
 * a service provider, with a string request id.
 */
using MessagePack;

namespace VelteDor.Shared.Protocol.Messages
{
    [MessagePackObject]
    public class UninstallModulePacket
    {
        [Key(0)]
        public string PrefabName { get; set; } = string.Empty;

        [Key(1)]
        public Vec3f TargetPosition { get; set; }

        [Key(2)]
        public Vec3f TargetRotation { get; set; }

        [Key(3)]
        public string ServiceProviderId { get; set; } = string.Empty;

        [Key(4)]
        public string RequestId { get; set; } = string.Empty;
    }
}
