/*
 * Round-trips protocol messages through PacketCodec. It checks that ids, types and fields survive,
 * that item definitions rebuild module stats from their JSON, and that altered or shortened
 * packets are refused. RoundTrip is the shared path: it encodes with an id, decodes, and asserts
 * the id and runtime type before any field is compared.
 */
using System;
using System.Collections.Generic;
using VelteDor.Client.Networking;
using VelteDor.Shared.Items;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;
using VelteDor.Shared.Protocol.Serialization;
using Xunit;

namespace VelteDor.Tests
{
    /// <summary>
    /// The wire protocol: packets framed by PacketCodec with the client's resolver chain.
    /// </summary>
    public class WireProtocolTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so the serializer's resolvers are set up
        /// before every test and ahead of any encode.
        /// </summary>
        public WireProtocolTests()
        {
            MessagePackInitializer.Initialize();
        }

        private static T RoundTrip<T>(NetMsgId id, T message)
        {
            byte[] packet = PacketCodec.Encode(id, message);
            Assert.True(PacketCodec.TryDecode(packet, out NetMsgId decodedId, out object decoded));
            Assert.Equal(id, decodedId);
            // Assert.IsType checks the decoded object's exact type and returns it cast, so callers
            // read its fields directly.
            return Assert.IsType<T>(decoded);
        }

        [Fact]
        public void RequestsAndRepliesKeepTheirFields()
        {
            var login = RoundTrip(NetMsgId.LoginRequest, new LoginRequest { Username = "pilot", Password = "secret1" });
            Assert.Equal("pilot", login.Username);
            Assert.Equal("secret1", login.Password);

            var inventory = RoundTrip(NetMsgId.Inventory, new InventoryPacket
            {
                PlayerId = 7,
                Items = new List<ItemInstance>
                {
                    new ItemInstance { InstanceId = "a1", DefinitionId = 18, Quantity = 5, StorageId = "cargo", MetaTag = "size:2",
                        CustomData = new Dictionary<string, string> { ["BlueprintDna"] = "dna" } }
                },
                StorageNames = new Dictionary<string, string> { ["cargo"] = "Ship cargo" },
                StorageCapacities = new Dictionary<string, float> { ["cargo"] = 40f },
                ActiveShipSlotId = 2,
                ActiveShipCargoStorageId = "cargo"
            });
            ItemInstance item = Assert.Single(inventory.Items);
            // The tuple compares five fields in one assert, with the expected values in the same
            // order.
            Assert.Equal(("a1", 18, 5, "cargo", "size:2"), (item.InstanceId, item.DefinitionId, item.Quantity, item.StorageId, item.MetaTag));
            Assert.Equal("dna", item.CustomData["BlueprintDna"]);
            Assert.Equal(40f, inventory.StorageCapacities["cargo"]);
            Assert.Equal(("cargo", 2), (inventory.ActiveShipCargoStorageId, inventory.ActiveShipSlotId));

            var snapshot = RoundTrip(NetMsgId.WorldSnapshot, new WorldSnapshot
            {
                ServerTick = 42,
                Entities = new[]
                {
                    new EntityState { EntityId = 3, EntityType = EntityTypes.Npc, Position = new Vec3f(1f, 2f, 3f),
                        Rotation = new Quatf(0f, 0f, 0f, 1f), StructureCurrent = 80f, StructureMax = 100f }
                }
            });
            Assert.Equal(42, snapshot.ServerTick);
            EntityState entity = Assert.Single(snapshot.Entities);
            // One field of each kind is checked: id, enum, position, rotation and structure.
            Assert.Equal((3, EntityTypes.Npc, 3f, 1f, 80f), (entity.EntityId, entity.EntityType, entity.Position.Z, entity.Rotation.W, entity.StructureCurrent));
        }

        [Fact]
        public void DefinitionsCarryModuleStatsThroughTheirJson()
        {
            // The stats travel as a JSON string inside the definition, and ModuleStats is read
            // from it after decoding.
            var list = RoundTrip(NetMsgId.ItemDefinitionsList, new ItemDefinitionsList
            {
                Items = new List<ItemDefinition>
                {
                    new ItemDefinition { Id = 5, Name = "Blaster", Type = ItemType.Module, Subtypes = new[] { ItemSubtype.DirectionalWeapon },
                        ModuleStatsJson = "{\"BaseDamage\":12,\"WeaponRange\":300,\"AcceptedAmmunition\":[\"Blaster Ammo\"]}" }
                }
            });
            ItemDefinition def = Assert.Single(list.Items);
            // Subtype reads back as DirectionalWeapon from the Subtypes array that was sent.
            Assert.Equal(ItemSubtype.DirectionalWeapon, def.Subtype);
            Assert.True(def.ModuleStats.IsDirectionalWeapon());
            // The ammunition name matches regardless of case, while an unrelated name does not.
            Assert.True(def.ModuleStats.AcceptsAmmunitionName("blaster ammo"));
            Assert.False(def.ModuleStats.AcceptsAmmunitionName("Rocket"));
        }

        [Fact]
        public void MalformedPacketsAreRefused()
        {
            byte[] packet = PacketCodec.Encode(NetMsgId.LoginRequest, new LoginRequest { Username = "pilot", Password = "secret1" });

            byte[] wrongChannel = (byte[])packet.Clone();
            // Changing only the first byte makes the packet undecodable and leaves the decoded
            // object null.
            wrongChannel[0] = 2;
            Assert.False(PacketCodec.TryDecode(wrongChannel, out _, out object none));
            Assert.Null(none);

            // A packet missing its last four bytes is refused, as is a two-byte packet.
            byte[] cut = packet.AsSpan(0, packet.Length - 4).ToArray();
            Assert.False(PacketCodec.TryDecode(cut, out _, out _));
            Assert.False(PacketCodec.TryDecode(new byte[] { 1, 33 }, out _, out _));
        }
    }
}
