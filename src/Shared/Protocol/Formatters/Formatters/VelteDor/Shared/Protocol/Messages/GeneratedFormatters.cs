/*
 * Converts nine protocol message types to and from MessagePack. Each message is a fixed-position
 * array, and the order of its slots is the wire contract that the writer and reader share. Every
 * Serialize writes nil for a null message; otherwise it writes an array header with the exact slot
 * count, then the properties in index order. Primitives go straight to the writer, while strings,
 * enums, Guids, lists and float arrays go to formatters fetched from options.Resolver. Every
 * Deserialize mirrors this: nil yields null; otherwise it walks the declared element count by
 * index, assigns the slots it knows, skips the rest and raises and lowers the reader's depth
 * around the work.
 */
using System;
using System.Buffers;
using MessagePack;
using MessagePack.Formatters;

namespace VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages
{
    /// <summary>
    /// Encodes a ServiceProviderRequest as five slots: player id, request id string, then the X, Y
    /// and Z position floats.
    /// </summary>
    public sealed class ServiceProviderRequestFormatter : IMessagePackFormatter<global::VelteDor.Shared.Protocol.Messages.ServiceProviderRequest>
    {
        /// <summary>
        /// The slot order here must match the case numbers in Deserialize. Swapping two writes
        /// would make the reader assign values to the wrong properties or throw on a type mismatch.
        /// </summary>
        public void Serialize(ref MessagePackWriter writer, global::VelteDor.Shared.Protocol.Messages.ServiceProviderRequest value, MessagePackSerializerOptions options)
        {
            // A null message becomes a single nil value with no array, which Deserialize turns
            // back into null.
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            // The resolver is fetched once and reused for the string formatter lookup below.
            IFormatterResolver formatterResolver = options.Resolver;
            // Five elements fit the one-byte fixarray header, since MessagePack uses that short
            // form for up to 15 elements.
            writer.WriteArrayHeader(5);
            // Integers are written in the smallest MessagePack form that holds them, so a PlayerId
            // of 42 takes one byte and 70000 takes five.
            writer.Write(value.PlayerId);
            // Strings go through the resolver's formatter, and GetFormatterWithVerify throws if
            // the resolver cannot supply one. A null RequestId is written as nil and still
            // occupies its slot.
            global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<string>(formatterResolver).Serialize(ref writer, value.RequestId, options);
            // Each float is written as a 32-bit MessagePack float, taking five bytes per
            // coordinate.
            writer.Write(value.PosX);
            writer.Write(value.PosY);
            writer.Write(value.PosZ);
        }

        /// <summary>
        /// Reads by position rather than by name. A peer that sends more slots has the extras
        /// skipped, and one that sends fewer leaves the later properties at their defaults.
        /// </summary>
        public global::VelteDor.Shared.Protocol.Messages.ServiceProviderRequest Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            // TryReadNil consumes the nil only when it is present, so the array header read below
            // starts at the right place.
            if (reader.TryReadNil())
            {
                return null;
            }

            // DepthStep raises reader.Depth and throws once the configured maximum object-graph
            // depth is exceeded. The matching decrement before returning keeps sibling messages
            // from piling up depth.
            options.Security.DepthStep(ref reader);
            IFormatterResolver resolver = options.Resolver;
            // num is the element count the sender declared, not the five this type knows, and it
            // alone bounds the loop.
            int num = reader.ReadArrayHeader();
            // The instance is created before any slot is read, so every property the array does
            // not cover keeps the value its parameterless constructor sets.
            global::VelteDor.Shared.Protocol.Messages.ServiceProviderRequest serviceProviderRequest = new global::VelteDor.Shared.Protocol.Messages.ServiceProviderRequest();

            // Example: a header of 3 reads PlayerId, RequestId and PosX and leaves PosY and PosZ
            // untouched; a header of 7 reads all five and skips two.
            for (int i = 0; i < num; i++)
            {
                switch (i)
                {
                    case 0:
                        // ReadInt32 accepts any integer encoding and throws if the stored value
                        // does not fit in an int.
                        serviceProviderRequest.PlayerId = reader.ReadInt32();
                        continue;
                    case 1:
                        serviceProviderRequest.RequestId = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<string>(resolver).Deserialize(ref reader, options);
                        continue;
                    case 2:
                        serviceProviderRequest.PosX = reader.ReadSingle();
                        continue;
                    case 3:
                        serviceProviderRequest.PosY = reader.ReadSingle();
                        continue;
                    case 4:
                        serviceProviderRequest.PosZ = reader.ReadSingle();
                        continue;
                    default:
                        // Skip advances past one whole element, including any nested arrays or
                        // maps, so unknown trailing slots do not throw the reader out of step.
                        reader.Skip();
                        continue;
                }
            }

            // Undoes the DepthStep above, so the caller's depth is restored for the next sibling
            // value.
            reader.Depth--;
            return serviceProviderRequest;
        }
    }

    /// <summary>
    /// Encodes a ShipActionRequest as 16 slots: player, request number, action kind, module slot
    /// and name, target, cluster and ammo ids, aim origin and direction, module index bytes and
    /// muzzle origins.
    /// </summary>
    public sealed class ShipActionRequestFormatter : IMessagePackFormatter<global::VelteDor.Shared.Protocol.Messages.ShipActionRequest>
    {
        public void Serialize(ref MessagePackWriter writer, global::VelteDor.Shared.Protocol.Messages.ShipActionRequest value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            IFormatterResolver formatterResolver = options.Resolver;
            // Sixteen elements exceed the fixarray limit of 15, so this header is written in the
            // three-byte array16 form.
            writer.WriteArrayHeader(16);
            writer.Write(value.PlayerId);
            // RequestId here is an unsigned integer, unlike the string RequestId of
            // ServiceProviderRequest, and the reader uses ReadUInt32 to match.
            writer.Write(value.RequestId);
            // The action enum is encoded by whatever enum formatter the resolver supplies, so its
            // wire form depends on the resolver configured in options.
            global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::VelteDor.Shared.Protocol.ShipActionType>(formatterResolver).Serialize(ref writer, value.Action, options);
            // SlotIndex is read back with ReadByte, which throws when the incoming integer lies
            // outside 0 to 255.
            writer.Write(value.SlotIndex);
            // ModuleName may be null; it is then written as nil and read back as null.
            global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.String>(formatterResolver).Serialize(ref writer, value.ModuleName, options);
            writer.Write(value.TargetEntityId);
            writer.Write(value.ClusterCount);
            writer.Write(value.AmmoDefinitionId);
            // The six aim floats are written origin X, Y, Z, then forward X, Y, Z, matching cases
            // 8 to 13 in Deserialize.
            writer.Write(value.AimOriginX);
            writer.Write(value.AimOriginY);
            writer.Write(value.AimOriginZ);
            writer.Write(value.AimForwardX);
            writer.Write(value.AimForwardY);
            writer.Write(value.AimForwardZ);
            // DnaModuleIndices goes straight to the writer as MessagePack binary data rather than
            // as an array of integers, which is why Deserialize reads slot 14 with ReadBytes.
            writer.Write(value.DnaModuleIndices);
            // MuzzleOrigins goes through the resolver's float-array formatter, so it occupies one
            // slot whether it holds nil or a nested array of floats.
            global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Single[]>(formatterResolver).Serialize(ref writer, value.MuzzleOrigins, options);
        }

        /// <summary>
        /// Uses the same positional scheme as the other formatters, with cases 0 to 15 mirroring
        /// the writes in Serialize one for one.
        /// </summary>
        public global::VelteDor.Shared.Protocol.Messages.ShipActionRequest Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            options.Security.DepthStep(ref reader);
            IFormatterResolver resolver = options.Resolver;
            int num = reader.ReadArrayHeader();
            // Fields absent from a short array keep the defaults of this freshly constructed
            // request.
            global::VelteDor.Shared.Protocol.Messages.ShipActionRequest shipActionRequest = new global::VelteDor.Shared.Protocol.Messages.ShipActionRequest();

            for (int i = 0; i < num; i++)
            {
                switch (i)
                {
                    case 0:
                        shipActionRequest.PlayerId = reader.ReadInt32();
                        continue;
                    case 1:
                        // ReadUInt32 throws on negative or oversized integers, so RequestId must
                        // stay within the unsigned 32-bit range on the sending side.
                        shipActionRequest.RequestId = reader.ReadUInt32();
                        continue;
                    case 2:
                        shipActionRequest.Action = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::VelteDor.Shared.Protocol.ShipActionType>(resolver).Deserialize(ref reader, options);
                        continue;
                    case 3:
                        // ReadByte throws when the incoming integer lies outside 0 to 255.
                        shipActionRequest.SlotIndex = reader.ReadByte();
                        continue;
                    case 4:
                        shipActionRequest.ModuleName = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.String>(resolver).Deserialize(ref reader, options);
                        continue;
                    case 5:
                        shipActionRequest.TargetEntityId = reader.ReadInt32();
                        continue;
                    case 6:
                        shipActionRequest.ClusterCount = reader.ReadInt32();
                        continue;
                    case 7:
                        shipActionRequest.AmmoDefinitionId = reader.ReadInt32();
                        continue;
                    case 8:
                        shipActionRequest.AimOriginX = reader.ReadSingle();
                        continue;
                    case 9:
                        shipActionRequest.AimOriginY = reader.ReadSingle();
                        continue;
                    case 10:
                        shipActionRequest.AimOriginZ = reader.ReadSingle();
                        continue;
                    case 11:
                        shipActionRequest.AimForwardX = reader.ReadSingle();
                        continue;
                    case 12:
                        shipActionRequest.AimForwardY = reader.ReadSingle();
                        continue;
                    case 13:
                        shipActionRequest.AimForwardZ = reader.ReadSingle();
                        continue;
                    case 14:
                        {
                            // ReadBytes returns null when the slot holds nil; otherwise it returns
                            // a sequence over the binary payload, which may span several buffer
                            // segments.
                            global::System.Buffers.ReadOnlySequence<byte>? bytes = reader.ReadBytes();
                            // Copies the sequence into a new byte array, or yields null when
                            // ReadBytes returned null, so the message keeps no reference into the
                            // reader's buffer.
                            shipActionRequest.DnaModuleIndices = global::MessagePack.Internal.CodeGenHelpers.GetArrayFromNullableSequence(ref bytes);
                            continue;
                        }
                    case 15:
                        shipActionRequest.MuzzleOrigins = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Single[]>(resolver).Deserialize(ref reader, options);
                        continue;
                    default:
                        // Slots beyond index 15 are passed over without touching the message.
                        reader.Skip();
                        continue;
                }
            }

            // Restores the depth raised on entry before the request is returned.
            reader.Depth--;
            return shipActionRequest;
        }
    }

    /// <summary>
    /// Encodes a ship action outcome as 27 slots: the request echo and success flag, error code,
    /// the ship's energy, structure and shield, target effects, thermal readings, harvest and
    /// tutorial asteroid timing, and weapon firing counters.
    /// </summary>
    public sealed class ShipActionResultFormatter : IMessagePackFormatter<global::VelteDor.Shared.Protocol.Messages.ShipActionResult>
    {
        public void Serialize(ref MessagePackWriter writer, global::VelteDor.Shared.Protocol.Messages.ShipActionResult value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            IFormatterResolver formatterResolver = options.Resolver;
            // 27 elements need the three-byte array16 header. This count must change together with
            // the writes below and the cases in Deserialize.
            writer.WriteArrayHeader(27);
            writer.Write(value.RequestId);
            writer.Write(value.Success);
            // Error is an enum encoded by the resolver's formatter. It is written whether or not
            // Success is set, so every slot is present on every message.
            global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::VelteDor.Shared.Protocol.ShipActionError>(formatterResolver).Serialize(ref writer, value.Error, options);
            writer.Write(value.EnergyCurrentMj);
            writer.Write(value.EnergyCapacityMj);
            writer.Write(value.StructureCurrent);
            writer.Write(value.StructureMax);
            writer.Write(value.ShieldCurrent);
            writer.Write(value.ShieldMax);
            writer.Write(value.TargetEntityId);
            writer.Write(value.DamageDealt);
            writer.Write(value.TargetStructureCurrent);
            writer.Write(value.TargetStructureMax);
            writer.Write(value.TargetShieldCurrent);
            writer.Write(value.TargetShieldMax);
            writer.Write(value.TargetDestroyed);
            // TargetDisplayName may be null and then occupies its slot as nil.
            global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.String>(formatterResolver).Serialize(ref writer, value.TargetDisplayName, options);
            writer.Write(value.Current_Heat);
            writer.Write(value.Thermal_Capacity);
            writer.Write(value.Net_Heat_Rate);
            global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::VelteDor.Shared.Gameplay.ThermalState>(formatterResolver).Serialize(ref writer, value.ThermalState, options);
            // The 64-bit value uses a shorter integer form when it fits, so 0 takes one byte while
            // anything above 4294967295 takes nine.
            writer.Write(value.HarvestRespawnUtcMs);
            // The asteroid payload goes through MessagePackSerializer with the same options
            // instead of a formatter fetched here. It must emit exactly one MessagePack value so
            // the slots after it stay aligned.
            global::MessagePack.MessagePackSerializer.Serialize<global::VelteDor.Shared.Protocol.Messages.AsteroidData>(ref writer, value.TutorialAsteroidSpawn, options);
            writer.Write(value.TutorialAsteroidExpiresUtcMs);
            // WeaponHitMask is an unsigned 32-bit value and is read back with ReadUInt32.
            writer.Write(value.WeaponHitMask);
            // Both counters are read back with ReadByte, which throws for values outside 0 to 255.
            writer.Write(value.WeaponFiredCount);
            writer.Write(value.RoundsLoaded);
        }

        /// <summary>
        /// Mirrors the 27 writes. A shorter array leaves the later fields, such as the weapon
        /// counters, at their constructor defaults.
        /// </summary>
        public global::VelteDor.Shared.Protocol.Messages.ShipActionResult Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            options.Security.DepthStep(ref reader);
            IFormatterResolver resolver = options.Resolver;
            int num = reader.ReadArrayHeader();
            // Every property the loop does not reach keeps the value set by this constructor.
            global::VelteDor.Shared.Protocol.Messages.ShipActionResult shipActionResult = new global::VelteDor.Shared.Protocol.Messages.ShipActionResult();

            for (int i = 0; i < num; i++)
            {
                switch (i)
                {
                    case 0:
                        shipActionResult.RequestId = reader.ReadUInt32();
                        continue;
                    case 1:
                        // ReadBoolean requires a MessagePack true or false and throws if this slot
                        // holds an integer or any other type.
                        shipActionResult.Success = reader.ReadBoolean();
                        continue;
                    case 2:
                        shipActionResult.Error = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::VelteDor.Shared.Protocol.ShipActionError>(resolver).Deserialize(ref reader, options);
                        continue;
                    case 3:
                        shipActionResult.EnergyCurrentMj = reader.ReadSingle();
                        continue;
                    case 4:
                        shipActionResult.EnergyCapacityMj = reader.ReadSingle();
                        continue;
                    case 5:
                        shipActionResult.StructureCurrent = reader.ReadSingle();
                        continue;
                    case 6:
                        shipActionResult.StructureMax = reader.ReadSingle();
                        continue;
                    case 7:
                        shipActionResult.ShieldCurrent = reader.ReadSingle();
                        continue;
                    case 8:
                        shipActionResult.ShieldMax = reader.ReadSingle();
                        continue;
                    case 9:
                        shipActionResult.TargetEntityId = reader.ReadInt32();
                        continue;
                    case 10:
                        shipActionResult.DamageDealt = reader.ReadSingle();
                        continue;
                    case 11:
                        shipActionResult.TargetStructureCurrent = reader.ReadSingle();
                        continue;
                    case 12:
                        shipActionResult.TargetStructureMax = reader.ReadSingle();
                        continue;
                    case 13:
                        shipActionResult.TargetShieldCurrent = reader.ReadSingle();
                        continue;
                    case 14:
                        shipActionResult.TargetShieldMax = reader.ReadSingle();
                        continue;
                    case 15:
                        shipActionResult.TargetDestroyed = reader.ReadBoolean();
                        continue;
                    case 16:
                        shipActionResult.TargetDisplayName = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.String>(resolver).Deserialize(ref reader, options);
                        continue;
                    case 17:
                        shipActionResult.Current_Heat = reader.ReadSingle();
                        continue;
                    case 18:
                        shipActionResult.Thermal_Capacity = reader.ReadSingle();
                        continue;
                    case 19:
                        shipActionResult.Net_Heat_Rate = reader.ReadSingle();
                        continue;
                    case 20:
                        shipActionResult.ThermalState = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::VelteDor.Shared.Gameplay.ThermalState>(resolver).Deserialize(ref reader, options);
                        continue;
                    case 21:
                        shipActionResult.HarvestRespawnUtcMs = reader.ReadInt64();
                        continue;
                    case 22:
                        // Reads one complete AsteroidData value with the same options, matching
                        // how Serialize wrote slot 22.
                        shipActionResult.TutorialAsteroidSpawn = global::MessagePack.MessagePackSerializer.Deserialize<global::VelteDor.Shared.Protocol.Messages.AsteroidData>(ref reader, options);
                        continue;
                    case 23:
                        shipActionResult.TutorialAsteroidExpiresUtcMs = reader.ReadInt64();
                        continue;
                    case 24:
                        shipActionResult.WeaponHitMask = reader.ReadUInt32();
                        continue;
                    case 25:
                        shipActionResult.WeaponFiredCount = reader.ReadByte();
                        continue;
                    case 26:
                        shipActionResult.RoundsLoaded = reader.ReadByte();
                        continue;
                    default:
                        // Example: a 30-element array fills all 27 fields and skips indices 27 to
                        // 29.
                        reader.Skip();
                        continue;
                }
            }

            // Restores the depth raised on entry, including after the nested asteroid value was
            // read.
            reader.Depth--;
            return shipActionResult;
        }
    }

    /// <summary>
    /// Encodes a full ship stat sheet as 26 slots. All of them are 32-bit floats except the thermal
    /// state enum at index 22.
    /// </summary>
    public sealed class ShipStatsSnapshotFormatter : IMessagePackFormatter<global::VelteDor.Shared.Protocol.Messages.ShipStatsSnapshot>
    {
        public void Serialize(ref MessagePackWriter writer, global::VelteDor.Shared.Protocol.Messages.ShipStatsSnapshot value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            IFormatterResolver formatterResolver = options.Resolver;
            // 26 elements take the array16 header, and every write below must stay in step with
            // the case of the same index in Deserialize.
            writer.WriteArrayHeader(26);
            // Each float costs five bytes on the wire, so the header plus the 25 float slots take
            // 128 bytes before the enum is counted.
            writer.Write(value.Mass);
            writer.Write(value.Thrust);
            writer.Write(value.MaxSpeed);
            writer.Write(value.MaxStructure);
            writer.Write(value.MaxShield);
            writer.Write(value.EnergyCapacity);
            writer.Write(value.CurrentEnergy);
            writer.Write(value.EnergyGen);
            writer.Write(value.EnergyDrain);
            writer.Write(value.PassiveEnergyDrain);
            writer.Write(value.ResistancePem);
            writer.Write(value.ResistanceKinetic);
            writer.Write(value.ResistanceHeat);
            writer.Write(value.StorageCapacity);
            writer.Write(value.HarvestSpeed);
            writer.Write(value.CurrentStructure);
            writer.Write(value.CurrentShield);
            writer.Write(value.Thermal_Capacity);
            writer.Write(value.Current_Heat);
            writer.Write(value.Heat_Generation_Passive);
            writer.Write(value.Cooling_Capacity_Rate);
            writer.Write(value.Net_Heat_Rate);
            // ThermalState sits between the heat rates and the radiation values. Inserting a field
            // before it would make the reader hand the enum slot to ReadSingle.
            global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::VelteDor.Shared.Gameplay.ThermalState>(formatterResolver).Serialize(ref writer, value.ThermalState, options);
            writer.Write(value.RadiationCapacity);
            writer.Write(value.CurrentRadiation);
            writer.Write(value.Active_Heat_Generation_Rate);
        }

        /// <summary>
        /// Assigns slots 0 to 25 in order. Because num comes from the data, an empty array returns
        /// a snapshot with every stat at its constructor default.
        /// </summary>
        public global::VelteDor.Shared.Protocol.Messages.ShipStatsSnapshot Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            options.Security.DepthStep(ref reader);
            IFormatterResolver resolver = options.Resolver;
            int num = reader.ReadArrayHeader();
            global::VelteDor.Shared.Protocol.Messages.ShipStatsSnapshot shipStatsSnapshot = new global::VelteDor.Shared.Protocol.Messages.ShipStatsSnapshot();

            for (int i = 0; i < num; i++)
            {
                switch (i)
                {
                    case 0:
                        shipStatsSnapshot.Mass = reader.ReadSingle();
                        continue;
                    case 1:
                        shipStatsSnapshot.Thrust = reader.ReadSingle();
                        continue;
                    case 2:
                        shipStatsSnapshot.MaxSpeed = reader.ReadSingle();
                        continue;
                    case 3:
                        shipStatsSnapshot.MaxStructure = reader.ReadSingle();
                        continue;
                    case 4:
                        shipStatsSnapshot.MaxShield = reader.ReadSingle();
                        continue;
                    case 5:
                        shipStatsSnapshot.EnergyCapacity = reader.ReadSingle();
                        continue;
                    case 6:
                        shipStatsSnapshot.CurrentEnergy = reader.ReadSingle();
                        continue;
                    case 7:
                        shipStatsSnapshot.EnergyGen = reader.ReadSingle();
                        continue;
                    case 8:
                        shipStatsSnapshot.EnergyDrain = reader.ReadSingle();
                        continue;
                    case 9:
                        shipStatsSnapshot.PassiveEnergyDrain = reader.ReadSingle();
                        continue;
                    case 10:
                        shipStatsSnapshot.ResistancePem = reader.ReadSingle();
                        continue;
                    case 11:
                        shipStatsSnapshot.ResistanceKinetic = reader.ReadSingle();
                        continue;
                    case 12:
                        shipStatsSnapshot.ResistanceHeat = reader.ReadSingle();
                        continue;
                    case 13:
                        shipStatsSnapshot.StorageCapacity = reader.ReadSingle();
                        continue;
                    case 14:
                        shipStatsSnapshot.HarvestSpeed = reader.ReadSingle();
                        continue;
                    case 15:
                        shipStatsSnapshot.CurrentStructure = reader.ReadSingle();
                        continue;
                    case 16:
                        shipStatsSnapshot.CurrentShield = reader.ReadSingle();
                        continue;
                    case 17:
                        shipStatsSnapshot.Thermal_Capacity = reader.ReadSingle();
                        continue;
                    case 18:
                        shipStatsSnapshot.Current_Heat = reader.ReadSingle();
                        continue;
                    case 19:
                        shipStatsSnapshot.Heat_Generation_Passive = reader.ReadSingle();
                        continue;
                    case 20:
                        shipStatsSnapshot.Cooling_Capacity_Rate = reader.ReadSingle();
                        continue;
                    case 21:
                        shipStatsSnapshot.Net_Heat_Rate = reader.ReadSingle();
                        continue;
                    case 22:
                        // The enum is read through the resolver, so it must be configured with the
                        // same enum formatter as the writing side.
                        shipStatsSnapshot.ThermalState = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::VelteDor.Shared.Gameplay.ThermalState>(resolver).Deserialize(ref reader, options);
                        continue;
                    case 23:
                        shipStatsSnapshot.RadiationCapacity = reader.ReadSingle();
                        continue;
                    case 24:
                        shipStatsSnapshot.CurrentRadiation = reader.ReadSingle();
                        continue;
                    case 25:
                        shipStatsSnapshot.Active_Heat_Generation_Rate = reader.ReadSingle();
                        continue;
                    default:
                        reader.Skip();
                        continue;
                }
            }

            reader.Depth--;
            return shipStatsSnapshot;
        }
    }

    /// <summary>
    /// Encodes a storage id assignment as three slots: slot index, storage id string and a 64-bit
    /// server time.
    /// </summary>
    public sealed class StorageIdAssignedFormatter : IMessagePackFormatter<global::VelteDor.Shared.Protocol.Messages.StorageIdAssigned>
    {
        public void Serialize(ref MessagePackWriter writer, global::VelteDor.Shared.Protocol.Messages.StorageIdAssigned value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            IFormatterResolver formatterResolver = options.Resolver;
            writer.WriteArrayHeader(3);
            // SlotIndex here is read back with ReadInt32, unlike the byte-sized read of SlotIndex
            // in ShipActionRequest.
            writer.Write(value.SlotIndex);
            global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<string>(formatterResolver).Serialize(ref writer, value.StorageId, options);
            // The 64-bit time is written in the smallest integer form that holds it and read back
            // with ReadInt64.
            writer.Write(value.ServerTimeMsUtc);
        }

        /// <summary>
        /// A nil in slot 1 leaves StorageId null, so code reading this message cannot assume it
        /// holds an id.
        /// </summary>
        public global::VelteDor.Shared.Protocol.Messages.StorageIdAssigned Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            options.Security.DepthStep(ref reader);
            IFormatterResolver resolver = options.Resolver;
            int num = reader.ReadArrayHeader();
            global::VelteDor.Shared.Protocol.Messages.StorageIdAssigned storageIdAssigned = new global::VelteDor.Shared.Protocol.Messages.StorageIdAssigned();

            for (int i = 0; i < num; i++)
            {
                switch (i)
                {
                    case 0:
                        storageIdAssigned.SlotIndex = reader.ReadInt32();
                        continue;
                    case 1:
                        storageIdAssigned.StorageId = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<string>(resolver).Deserialize(ref reader, options);
                        continue;
                    case 2:
                        storageIdAssigned.ServerTimeMsUtc = reader.ReadInt64();
                        continue;
                    default:
                        reader.Skip();
                        continue;
                }
            }

            reader.Depth--;
            return storageIdAssigned;
        }
    }

    /// <summary>
    /// Encodes a rename request as two string slots, the storage id first and the new name second.
    /// </summary>
    public sealed class StorageRenameRequestPacketFormatter : IMessagePackFormatter<global::VelteDor.Shared.Protocol.Messages.StorageRenameRequestPacket>
    {
        public void Serialize(ref MessagePackWriter writer, global::VelteDor.Shared.Protocol.Messages.StorageRenameRequestPacket value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            IFormatterResolver formatterResolver = options.Resolver;
            writer.WriteArrayHeader(2);
            // Both strings go through the same resolver formatter, so either may be null and is
            // then written as nil. Only their order tells them apart on the wire.
            global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<string>(formatterResolver).Serialize(ref writer, value.StorageId, options);
            global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<string>(formatterResolver).Serialize(ref writer, value.NewName, options);
        }

        /// <summary>
        /// An array with only one element sets StorageId and leaves NewName at its default.
        /// </summary>
        public global::VelteDor.Shared.Protocol.Messages.StorageRenameRequestPacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            options.Security.DepthStep(ref reader);
            IFormatterResolver resolver = options.Resolver;
            int num = reader.ReadArrayHeader();
            global::VelteDor.Shared.Protocol.Messages.StorageRenameRequestPacket storageRenameRequestPacket = new global::VelteDor.Shared.Protocol.Messages.StorageRenameRequestPacket();

            for (int i = 0; i < num; i++)
            {
                switch (i)
                {
                    case 0:
                        storageRenameRequestPacket.StorageId = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<string>(resolver).Deserialize(ref reader, options);
                        continue;
                    case 1:
                        storageRenameRequestPacket.NewName = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<string>(resolver).Deserialize(ref reader, options);
                        continue;
                    default:
                        reader.Skip();
                        continue;
                }
            }

            reader.Depth--;
            return storageRenameRequestPacket;
        }
    }

    /// <summary>
    /// Encodes a catalog request as a one-slot array holding the service provider id.
    /// </summary>
    public sealed class StoreCatalogRequestFormatter : IMessagePackFormatter<global::VelteDor.Shared.Protocol.Messages.StoreCatalogRequest>
    {
        public void Serialize(ref MessagePackWriter writer, global::VelteDor.Shared.Protocol.Messages.StoreCatalogRequest value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            IFormatterResolver formatterResolver = options.Resolver;
            // The single value is still wrapped in a one-element array rather than written bare,
            // so the reader's ReadArrayHeader finds the header it expects.
            writer.WriteArrayHeader(1);
            global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<string>(formatterResolver).Serialize(ref writer, value.ServiceProviderId, options);
        }

        /// <summary>
        /// An empty array returns a request whose ServiceProviderId is left at its default.
        /// </summary>
        public global::VelteDor.Shared.Protocol.Messages.StoreCatalogRequest Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            options.Security.DepthStep(ref reader);
            IFormatterResolver resolver = options.Resolver;
            int num = reader.ReadArrayHeader();
            global::VelteDor.Shared.Protocol.Messages.StoreCatalogRequest storeCatalogRequest = new global::VelteDor.Shared.Protocol.Messages.StoreCatalogRequest();

            for (int i = 0; i < num; i++)
            {
                // With one known slot, an if replaces the switch: index 0 is the id and every
                // later index is skipped.
                if (i == 0)
                {
                    storeCatalogRequest.ServiceProviderId = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<string>(resolver).Deserialize(ref reader, options);
                }
                else
                {
                    reader.Skip();
                }
            }

            reader.Depth--;
            return storeCatalogRequest;
        }
    }

    /// <summary>
    /// Encodes a catalog reply as three slots: provider id, the list of listings and an error
    /// string.
    /// </summary>
    public sealed class StoreCatalogResponseFormatter : IMessagePackFormatter<global::VelteDor.Shared.Protocol.Messages.StoreCatalogResponse>
    {
        public void Serialize(ref MessagePackWriter writer, global::VelteDor.Shared.Protocol.Messages.StoreCatalogResponse value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            IFormatterResolver formatterResolver = options.Resolver;
            writer.WriteArrayHeader(3);
            global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<string>(formatterResolver).Serialize(ref writer, value.ServiceProviderId, options);
            // The listing list is written by the resolver's formatter for List<StoreListingDto>
            // and nests as one value inside slot 1.
            global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Collections.Generic.List<global::VelteDor.Shared.Protocol.Messages.StoreListingDto>>(formatterResolver).Serialize(ref writer, value.Listings, options);
            // Error is written regardless of what Listings holds, and neither slot is conditional.
            global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<string>(formatterResolver).Serialize(ref writer, value.Error, options);
        }

        public global::VelteDor.Shared.Protocol.Messages.StoreCatalogResponse Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            options.Security.DepthStep(ref reader);
            IFormatterResolver resolver = options.Resolver;
            int num = reader.ReadArrayHeader();
            global::VelteDor.Shared.Protocol.Messages.StoreCatalogResponse storeCatalogResponse = new global::VelteDor.Shared.Protocol.Messages.StoreCatalogResponse();

            for (int i = 0; i < num; i++)
            {
                switch (i)
                {
                    case 0:
                        storeCatalogResponse.ServiceProviderId = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<string>(resolver).Deserialize(ref reader, options);
                        continue;
                    case 1:
                        // Listing elements are read inside this call, so any depth steps their
                        // formatter takes count on top of this message's own step.
                        storeCatalogResponse.Listings = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Collections.Generic.List<global::VelteDor.Shared.Protocol.Messages.StoreListingDto>>(resolver).Deserialize(ref reader, options);
                        continue;
                    case 2:
                        storeCatalogResponse.Error = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<string>(resolver).Deserialize(ref reader, options);
                        continue;
                    default:
                        reader.Skip();
                        continue;
                }
            }

            reader.Depth--;
            return storeCatalogResponse;
        }
    }

    /// <summary>
    /// Encodes one store listing as three integers: definition id, price in credits and units.
    /// </summary>
    public sealed class StoreListingDtoFormatter : IMessagePackFormatter<global::VelteDor.Shared.Protocol.Messages.StoreListingDto>
    {
        public void Serialize(ref MessagePackWriter writer, global::VelteDor.Shared.Protocol.Messages.StoreListingDto value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            // No resolver is fetched here because all three slots are plain integers written
            // straight to the writer.
            writer.WriteArrayHeader(3);
            writer.Write(value.DefinitionId);
            // Example: a price of 1500 is written as a three-byte uint16, while 100 fits in a
            // single byte.
            writer.Write(value.PriceCredits);
            writer.Write(value.Units);
        }

        public global::VelteDor.Shared.Protocol.Messages.StoreListingDto Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            options.Security.DepthStep(ref reader);
            // Each slot is read directly without a resolver lookup, and a value outside the int
            // range makes ReadInt32 throw.
            int num = reader.ReadArrayHeader();
            global::VelteDor.Shared.Protocol.Messages.StoreListingDto storeListingDto = new global::VelteDor.Shared.Protocol.Messages.StoreListingDto();

            for (int i = 0; i < num; i++)
            {
                switch (i)
                {
                    case 0:
                        storeListingDto.DefinitionId = reader.ReadInt32();
                        continue;
                    case 1:
                        storeListingDto.PriceCredits = reader.ReadInt32();
                        continue;
                    case 2:
                        storeListingDto.Units = reader.ReadInt32();
                        continue;
                    default:
                        reader.Skip();
                        continue;
                }
            }

            reader.Depth--;
            return storeListingDto;
        }
    }

    /// <summary>
    /// Encodes a trade cancellation as a one-slot array carrying the session Guid.
    /// </summary>
    public sealed class TradeCancelPacketFormatter : IMessagePackFormatter<global::VelteDor.Shared.Protocol.Messages.TradeCancelPacket>
    {
        public void Serialize(ref MessagePackWriter writer, global::VelteDor.Shared.Protocol.Messages.TradeCancelPacket value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            IFormatterResolver formatterResolver = options.Resolver;
            writer.WriteArrayHeader(1);
            // The Guid goes through the resolver's Guid formatter, so its wire form is whatever
            // that formatter produces.
            global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Guid>(formatterResolver).Serialize(ref writer, value.SessionId, options);
        }

        /// <summary>
        /// If the array is empty, SessionId keeps whatever the constructor gave it.
        /// </summary>
        public global::VelteDor.Shared.Protocol.Messages.TradeCancelPacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            options.Security.DepthStep(ref reader);
            IFormatterResolver resolver = options.Resolver;
            int num = reader.ReadArrayHeader();
            global::VelteDor.Shared.Protocol.Messages.TradeCancelPacket tradeCancelPacket = new global::VelteDor.Shared.Protocol.Messages.TradeCancelPacket();

            for (int i = 0; i < num; i++)
            {
                // Index 0 holds the session id, and anything after it is skipped.
                if (i == 0)
                {
                    tradeCancelPacket.SessionId = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::System.Guid>(resolver).Deserialize(ref reader, options);
                }
                else
                {
                    reader.Skip();
                }
            }

            // Restores the depth raised by DepthStep before the packet is returned.
            reader.Depth--;
            return tradeCancelPacket;
        }
    }
}
