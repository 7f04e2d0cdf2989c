/*
 * MessagePack payload pairing a list of nearby trade players with an error string, stored by
 * integer key.
 */
using System.Collections.Generic;

namespace VelteDor.Shared.Protocol.Messages
{
    [MessagePack.MessagePackObject]
    public class TradeNearbyPlayersResponse
    {
        /// <summary>
        /// Starts as an empty list, so a newly constructed response has no null Players.
        /// </summary>
        [MessagePack.Key(0)]
        public List<TradePlayerDto> Players { get; set; } = new List<TradePlayerDto>();

        [MessagePack.Key(1)]
        public string Error { get; set; }
    }
}
