/*
 * Defines service-provider lookup messages. One is a per-sector request answered by a list of area
 * records, each with a provider id, name, centre, radius and service names. The other is a
 * position-based request whose reply describes one provider. Both requests and replies carry
 * positions as three separate floats rather than a vector type.
 */
using System.Collections.Generic;
using MessagePack;

namespace VelteDor.Shared.Protocol.Messages
{
    [MessagePackObject]
    public class SectorServiceAreasRequest
    {
        [Key(0)] public int SectorId { get; set; }
    }

    [MessagePackObject]
    public class ServiceAreaDto
    {
        [Key(0)] public string ServiceProviderId { get; set; } = string.Empty;
        [Key(1)] public string DisplayName { get; set; } = string.Empty;
        [Key(2)] public float PosX { get; set; }
        [Key(3)] public float PosY { get; set; }
        [Key(4)] public float PosZ { get; set; }
        [Key(5)] public float Radius { get; set; }
        /// <summary>
        /// Starts empty, so an area offering no services sends an empty list, not null.
        /// </summary>
        [Key(6)] public List<string> Services { get; set; } = new List<string>();
    }

    [MessagePackObject]
    public class SectorServiceAreasPacket
    {
        [Key(0)] public List<ServiceAreaDto> Areas { get; set; } = new List<ServiceAreaDto>();
    }

    [MessagePackObject]
    public class ServiceProviderRequest
    {
        [Key(0)] public int PlayerId { get; set; }
        /// <summary>
        /// A string here, unlike the Guid request ids used by the storage and store purchase
        /// packets.
        /// </summary>
        [Key(1)] public string RequestId { get; set; } = string.Empty;
        [Key(2)] public float PosX { get; set; }
        [Key(3)] public float PosY { get; set; }
        [Key(4)] public float PosZ { get; set; }
    }

    [MessagePackObject]
    public class ServiceProviderInfo
    {
        /// <summary>
        /// Same string type as ServiceProviderRequest.RequestId, so this reply can carry that
        /// request's id back.
        /// </summary>
        [Key(0)] public string RequestId { get; set; } = string.Empty;
        [Key(1)] public string ServiceProviderId { get; set; } = string.Empty;
        [Key(2)] public string DisplayName { get; set; } = string.Empty;
        [Key(3)] public float ServiceRadius { get; set; }
        [Key(4)] public List<string> Services { get; set; } = new List<string>();
    }
}
