// Stand-in for the game's servers: the in-memory state of players, their belongings and the sector.
using System;
using System.Collections.Generic;
using VelteDor.Shared.Items;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Stubs.GameServer
{
    /// <summary>A storage container: the station hangar box, a bought box, or a ship's cargo hold.</summary>
    public sealed class StorageBox
    {
        public string Id;
        public string Name;
        public string ProviderId = string.Empty;
        public float Capacity;
        public int ShipSlotId;
    }

    /// <summary>A ship the account owns; the active one is flown.</summary>
    public sealed class ShipRecord
    {
        public int SlotId;
        public string Name;
        public string Dna;
        public string CargoStorageId;
        public long CreatedMs;
        /// <summary>Crafted modules lock the ship for edits until this time (0 = unlocked).</summary>
        public long EditReadyAtMs;
    }

    public sealed class Magazine
    {
        public string ModuleKey;
        public int AmmoDefinitionId;
        public byte Rounds;
        public long ReloadEndsMs;
    }

    /// <summary>What an account (or a guest client) keeps between connections.</summary>
    public sealed class Profile
    {
        public string Key;
        public Guid AccountId;
        public string Name;
        public readonly Dictionary<string, StorageBox> Storages = new Dictionary<string, StorageBox>();
        public readonly List<ItemInstance> Items = new List<ItemInstance>();
        public string DefaultStorageId;
        public readonly List<ShipRecord> Ships = new List<ShipRecord>();
        public int ActiveShipSlot;
        public readonly HashSet<int> Unlocked = new HashSet<int>();
        public int ResearchDefinitionId;
        public long ResearchCompletesMs;
        public readonly Dictionary<string, Magazine> Magazines = new Dictionary<string, Magazine>();
        public readonly Dictionary<int, string> ShipSlotStorages = new Dictionary<int, string>();
        public string LastStationId;
        public float StructureCurrent = -1;
        public float ShieldCurrent = -1;
        public GmCheatFlags Cheats;
        public string ManufactureSessionJson = string.Empty;
        public readonly Dictionary<string, string> Blueprints = new Dictionary<string, string>();
        public readonly List<int> SavedDesignIds = new List<int>();
        public CityRecord City;

        public ShipRecord ActiveShip => Ships.Find(s => s.SlotId == ActiveShipSlot);
    }

    public sealed class DesignRecord
    {
        public int Id;
        public Guid OwnerId;
        public string OwnerName;
        public string Name;
        public string Dna;
        public string Description;
        public bool Published;
        public int Votes;
        public readonly HashSet<Guid> Voters = new HashSet<Guid>();
        public long CreatedMs;
    }

    public sealed class CityRecord
    {
        public string Name;
        public string Dna;
        public int AsteroidId;
        public Vec3f Position;
        public long UpdatedMs;
    }

    /// <summary>A sector object other than a player: NPC ship, structure or loot box.</summary>
    public sealed class WorldEntity
    {
        public int Id;
        public byte Type;
        public string Prefab = string.Empty;
        public string Name = string.Empty;
        public string TemplateId = string.Empty;
        public string Dna = string.Empty;
        public string DropTableId = string.Empty;
        public Vec3f Position;
        public Vec3f Home;
        public Quatf Rotation = new Quatf(0, 0, 0, 1);
        public Vec3f Velocity;
        public float Structure, StructureMax, Shield, ShieldMax;
        public float ResistancePem, ResistanceKinetic, ResistanceHeat;
        public bool Dead;
        public long RespawnAtMs;
        public float RespawnSeconds;
        public long DespawnAtMs;
        public int LootOwnerPlayerId;
        public readonly List<ItemUnits> Loot = new List<ItemUnits>();
        public string OwnerName = string.Empty;
        public string Faction = string.Empty;
        public float OrbitPhase;
        public bool IsLootBox => Prefab == "LootBox";
    }

    /// <summary>One connected game client.</summary>
    public sealed class Session
    {
        public Peer Peer;
        public int PlayerId;
        public Account Account;
        public Profile Profile;
        public string Name;
        public int Role;
        public Vec3f Position;
        public Quatf Rotation = new Quatf(0, 0, 0, 1);
        public Vec3f Velocity;
        public ShipStatsSnapshot Stats = new ShipStatsSnapshot();
        public float Energy, Heat, Radiation;
        public bool Dead;
        public int SnapshotSeq;
        public long LastInputMs;
        public long LastFireMs;
        public byte WeaponFireSeq;
        public int FireTarget;
        public int FireAmmo;
        public byte ActivityState;
        public byte[] BarrelIndices = Array.Empty<byte>();
        public float[] BarrelOffsets = Array.Empty<float>();
        public TradeState Trade;
        /// <summary>The name and DNA each nearby city had when it was last sent to this pilot, by city id.</summary>
        public readonly Dictionary<int, (string, string)> CitiesSent = new Dictionary<int, (string, string)>();
    }

    public sealed class TradeState
    {
        public string SessionId;
        public Session A, B;
        public readonly Dictionary<int, List<TradeLine>> Offers = new Dictionary<int, List<TradeLine>>();
        public readonly HashSet<int> Locked = new HashSet<int>();
        public readonly HashSet<int> Confirmed = new HashSet<int>();
        public Session Other(Session s) => s == A ? B : A;
    }

    public sealed class TradeLine
    {
        public string InstanceId;
        public int DefinitionId;
        public int Units;
    }
}
