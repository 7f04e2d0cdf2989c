// Stand-in for the game's servers: station services, combat, mining, rockets and loot.
using System;
using System.Collections.Generic;
using System.Linq;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Stubs.GameServer
{
    public sealed partial class GameWorld
    {
        private bool DispatchServices(Session s, object msg)
        {
            return false;
        }

        private void CompleteResearch(long now) { }
        private void SeedAsteroids() { }
        private void SeedGmData() { }
        private void EndTrade(TradeState t, Session leaver, string reason) { }
        public ServerSettings Settings { get; } = new ServerSettings();
        public (List<DesignRecord>, List<long>) FeedPage(Guid who, int offset, int limit, int sort) => (new List<DesignRecord>(), new List<long>());
        public (bool, long, string) SubmitDesign(Guid who, string name, string dna, string desc, string privacy) => (false, 0, "");
        public List<DesignRecord> SavedDesigns(Guid who) => new List<DesignRecord>();
        public List<DesignRecord> MyDesigns(Guid who) => new List<DesignRecord>();
        public string UpdateDesign(Guid who, long id, string name, string comment, bool pub) => null;
        public string DeleteDesign(Guid who, long id) => null;
        public string VoteDesign(Guid who, long id, int v, out int score) { score = 0; return null; }
        public string SaveFeedDesign(Guid who, long id) => null;
    }

    public sealed class ServerSettings
    {
        public string Name = "Velte Local";
        public string Tags = "local";
        public bool Published;
        public bool Registered;
        public string PublicUrl = string.Empty;
        public string JoinCode = string.Empty;
        public int MaxPlayers = 32;
        public bool GatesOpen = true;
        public string[] TagList() => (Tags ?? "").Split(new[] { ' ', ',', '#' }, StringSplitOptions.RemoveEmptyEntries);
    }
}
