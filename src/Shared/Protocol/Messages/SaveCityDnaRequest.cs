using MessagePack;

namespace VelteDor.Shared.Protocol.Messages
{
    [MessagePackObject]
    public class SaveCityDnaRequest
    {
        /// <summary>
        /// RequestId is an empty string by default, so a request sent without one still serializes
        /// as a non-null string.
        /// </summary>
        [Key(0)]
        public string RequestId { get; set; } = string.Empty;

        /// <summary>
        /// CityEssence DNA string (pipe-delimited production state).
        /// Separate from MaterialDNA so sector generation never reads it.
        /// </summary>
        [Key(1)]
        public string CityDna { get; set; } = string.Empty;
    }
}
