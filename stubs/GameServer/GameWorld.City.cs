// Stand-in for the game's servers: the cities pilots fly near (NearbyCityState).
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Stubs.GameServer
{
    public sealed partial class GameWorld
    {
        /// <summary>A city is sent to the pilots within this range of its origin (the client drops it beyond 6000 m).</summary>
        private const float NearbyCityRange = 5000f;

        /// <summary>
        /// Every pilot learns the other pilots' cities within range, again when one is renamed or re-laid;
        /// a city out of range is forgotten, so coming back sends it again.
        /// </summary>
        private void SendNearbyCities()
        {
            foreach (var s in _sessions.Values)
            {
                var sent = s.CitiesSent;
                foreach (var p in _profiles.Values)
                {
                    var c = p.City;
                    if (c == null || p == s.Profile) continue;
                    if (Dist(c.Position, s.Position) > NearbyCityRange) { sent.Remove(c.AsteroidId); continue; }
                    if (sent.TryGetValue(c.AsteroidId, out var was) && was == (c.Name, c.Dna)) continue;
                    sent[c.AsteroidId] = (c.Name, c.Dna);
                    s.Peer.Send(Wire.Encode(NetMsgId.NearbyCityState, CityState(p, null)));
                }
            }
        }

        /// <summary>The operator's hand (and the tests'): gives the pilot named <paramref name="ownerName"/> (made if new) a city.</summary>
        public int PlaceCity(string ownerName, string cityName, string dna, float x, float y, float z)
        {
            lock (_gate)
            {
                var account = _accounts.Find(ownerName);
                var p = GetProfile(account != null ? "acc:" + account.Id : "city:" + ownerName, account, ownerName);
                p.City = new CityRecord { AsteroidId = _nextCity++, Name = cityName, Dna = dna ?? string.Empty, Position = new Vec3f(x, y, z), UpdatedMs = Wire.NowMs() };
                return p.City.AsteroidId;
            }
        }
    }
}
