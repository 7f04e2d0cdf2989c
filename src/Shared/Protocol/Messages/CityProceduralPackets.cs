/*
 * Defines requests to deploy a city anchor, fetch city state and rename a city, along with the
 * city state reply. The reply gives the origin as three separate floats instead of a Vec3f, and
 * GetCityStateRequest has a single byte as its only member.
 */
using MessagePack;

namespace VelteDor.Shared.Protocol.Messages
{
    [MessagePackObject]
    public class DeployCityAnchorRequest
    {
        [Key(0)]
        public string RequestId { get; set; } = string.Empty;
    }

    [MessagePackObject]
    public class GetCityStateRequest
    {
        [Key(0)]
        public byte Reserved { get; set; }
    }

    [MessagePackObject]
    public class CityStateResponse
    {
        [Key(0)]
        public bool Success { get; set; }

        [Key(1)]
        public string Error { get; set; } = string.Empty;

        /// <summary>
        /// HasCity is separate from Success, so a request can succeed and still report no city.
        /// </summary>
        [Key(2)]
        public bool HasCity { get; set; }

        [Key(3)]
        public int CityId { get; set; }

        [Key(4)]
        public float OriginX { get; set; }

        [Key(5)]
        public float OriginY { get; set; }

        [Key(6)]
        public float OriginZ { get; set; }

        [Key(7)]
        public string CityDna { get; set; } = string.Empty;

        [Key(8)]
        public string OwnerName { get; set; } = string.Empty;

        [Key(9)]
        public string CityName { get; set; } = string.Empty;
    }

    [MessagePackObject]
    public class RenameCityRequest
    {
        [Key(0)]
        public string RequestId { get; set; } = string.Empty;

        [Key(1)]
        public string NewName { get; set; } = string.Empty;
    }
}
