/*
 * Converts the blueprint save, blueprint DNA, ship build and manufacture session request and
 * response packets to and from MessagePack arrays by hand. The resolver's GetFormatter compares
 * the requested type against each packet type and returns the matching formatter's shared
 * singleton, or null so another resolver can be asked. Each formatter writes its fields as a
 * fixed-length array in one order and reads them back in that same order, so a formatter's two
 * methods must always change together. Several Deserialize methods read the array length and read
 * a trailing field only when the array is long enough; otherwise that field keeps its default.
 */
using MessagePack;
using MessagePack.Formatters;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Shared.Protocol.Serialization
{
    /// <summary>
    /// MessagePack resolver for blueprint save, blueprint DNA, ship build and manufacture session packets.
    /// </summary>
    public sealed class BlueprintPacketResolver : IFormatterResolver
    {
        /// <summary>
        /// The private constructor below makes this field the only instance of the resolver.
        /// </summary>
        public static readonly BlueprintPacketResolver Instance = new BlueprintPacketResolver();
        private BlueprintPacketResolver() { }

        /// <summary>
        /// Type checks against typeof(T) run in order and the first match wins. The double cast
        /// through object is needed because C# cannot convert a concrete formatter class straight
        /// to IMessagePackFormatter&lt;T&gt; for a generic T. At runtime the cast succeeds because
        /// T is then the formatter's own packet type.
        /// </summary>
        public IMessagePackFormatter<T>? GetFormatter<T>()
        {
            if (typeof(T) == typeof(SaveBlueprintRequestPacket))
                return (IMessagePackFormatter<T>)(object)SaveBlueprintRequestFormatter.Instance;
            if (typeof(T) == typeof(SaveBlueprintResponsePacket))
                return (IMessagePackFormatter<T>)(object)SaveBlueprintResponseFormatter.Instance;
            if (typeof(T) == typeof(BuildShipFromBlueprintRequestPacket))
                return (IMessagePackFormatter<T>)(object)BuildShipFromBlueprintRequestFormatter.Instance;
            if (typeof(T) == typeof(BuildShipFromBlueprintResponsePacket))
                return (IMessagePackFormatter<T>)(object)BuildShipFromBlueprintResponseFormatter.Instance;
            if (typeof(T) == typeof(BlueprintDnaRequestPacket))
                return (IMessagePackFormatter<T>)(object)BlueprintDnaRequestFormatter.Instance;
            if (typeof(T) == typeof(BlueprintDnaResponsePacket))
                return (IMessagePackFormatter<T>)(object)BlueprintDnaResponseFormatter.Instance;
            if (typeof(T) == typeof(GetManufactureSessionRequestPacket))
                return (IMessagePackFormatter<T>)(object)GetManufactureSessionRequestFormatter.Instance;
            if (typeof(T) == typeof(GetManufactureSessionResponsePacket))
                return (IMessagePackFormatter<T>)(object)GetManufactureSessionResponseFormatter.Instance;
            // Null tells the caller this resolver does not handle T, so a composite resolver can
            // move on to the next one in its chain.
            return null;
        }
    }

    // --- Formatters ---

    internal sealed class SaveBlueprintRequestFormatter : IMessagePackFormatter<SaveBlueprintRequestPacket>
    {
        /// <summary>
        /// The formatters hold no state, so one shared instance serves every call.
        /// </summary>
        public static readonly SaveBlueprintRequestFormatter Instance = new SaveBlueprintRequestFormatter();
        /// <summary>
        /// Writes a 3-element array of StackInstanceId, RequestId and DnaString in that order. A
        /// null string is written as MessagePack nil.
        /// </summary>
        public void Serialize(ref MessagePackWriter writer, SaveBlueprintRequestPacket value, MessagePackSerializerOptions options)
        {
            writer.WriteArrayHeader(3);
            writer.Write(value.StackInstanceId);
            writer.Write(value.RequestId);
            writer.Write(value.DnaString);
        }
        public SaveBlueprintRequestPacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            // The header count is discarded and three strings are read unconditionally, so this
            // side expects exactly the three fields Serialize writes.
            reader.ReadArrayHeader();
            return new SaveBlueprintRequestPacket
            {
                StackInstanceId = reader.ReadString(),
                RequestId = reader.ReadString(),
                DnaString = reader.ReadString()
            };
        }
    }

    internal sealed class SaveBlueprintResponseFormatter : IMessagePackFormatter<SaveBlueprintResponsePacket>
    {
        public static readonly SaveBlueprintResponseFormatter Instance = new SaveBlueprintResponseFormatter();
        public void Serialize(ref MessagePackWriter writer, SaveBlueprintResponsePacket value, MessagePackSerializerOptions options)
        {
            // NewStackInstanceId is the last of five elements, which matches the length check in
            // Deserialize that treats it as optional.
            writer.WriteArrayHeader(5);
            writer.Write(value.Success);
            writer.Write(value.Error);
            writer.Write(value.BlueprintRegistryId);
            writer.Write(value.RequestId);
            writer.Write(value.NewStackInstanceId);
        }
        public SaveBlueprintResponsePacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            // The length is kept to decide whether the trailing field is present.
            int len = reader.ReadArrayHeader();
            var p = new SaveBlueprintResponsePacket
            {
                Success = reader.ReadBoolean(),
                Error = reader.ReadString(),
                BlueprintRegistryId = reader.ReadInt32(),
                RequestId = reader.ReadString()
            };
            // With the 5-element array that Serialize writes, NewStackInstanceId is read. With a
            // 4-element array it is not read and keeps whatever default the packet type gives it.
            if (len > 4)
                p.NewStackInstanceId = reader.ReadString();
            return p;
        }
    }

    internal sealed class BuildShipFromBlueprintRequestFormatter : IMessagePackFormatter<BuildShipFromBlueprintRequestPacket>
    {
        public static readonly BuildShipFromBlueprintRequestFormatter Instance = new BuildShipFromBlueprintRequestFormatter();
        public void Serialize(ref MessagePackWriter writer, BuildShipFromBlueprintRequestPacket value, MessagePackSerializerOptions options)
        {
            // Four elements are written, with ServiceProviderId third and ShipName last.
            writer.WriteArrayHeader(4);
            writer.Write(value.StackInstanceId);
            writer.Write(value.RequestId);
            writer.Write(value.ServiceProviderId);
            writer.Write(value.ShipName);
        }
        public BuildShipFromBlueprintRequestPacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            int len = reader.ReadArrayHeader();
            var p = new BuildShipFromBlueprintRequestPacket
            {
                StackInstanceId = reader.ReadString(),
                RequestId = reader.ReadString(),
                ServiceProviderId = reader.ReadString()
            };
            // A 3-element array carries no ShipName. Only a length of 4 or more reads it.
            if (len > 3)
                p.ShipName = reader.ReadString();
            return p;
        }
    }

    internal sealed class BuildShipFromBlueprintResponseFormatter : IMessagePackFormatter<BuildShipFromBlueprintResponsePacket>
    {
        public static readonly BuildShipFromBlueprintResponseFormatter Instance = new BuildShipFromBlueprintResponseFormatter();
        public void Serialize(ref MessagePackWriter writer, BuildShipFromBlueprintResponsePacket value, MessagePackSerializerOptions options)
        {
            // ReadyAtUtcTicks is written as a 64-bit integer before ShipName, and Deserialize
            // reads it back with ReadInt64.
            writer.WriteArrayHeader(5);
            writer.Write(value.Success);
            writer.Write(value.Error);
            writer.Write(value.RequestId);
            writer.Write(value.ReadyAtUtcTicks);
            writer.Write(value.ShipName);
        }
        public BuildShipFromBlueprintResponsePacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            int len = reader.ReadArrayHeader();
            var p = new BuildShipFromBlueprintResponsePacket
            {
                Success = reader.ReadBoolean(),
                Error = reader.ReadString(),
                RequestId = reader.ReadString(),
                ReadyAtUtcTicks = reader.ReadInt64()
            };
            // len >= 5 is the same threshold as len > 4 in the other formatters. A 4-element array
            // ends after ReadyAtUtcTicks, and ShipName stays at its default.
            if (len >= 5)
                p.ShipName = reader.ReadString();
            return p;
        }
    }

    internal sealed class BlueprintDnaRequestFormatter : IMessagePackFormatter<BlueprintDnaRequestPacket>
    {
        public static readonly BlueprintDnaRequestFormatter Instance = new BlueprintDnaRequestFormatter();
        public void Serialize(ref MessagePackWriter writer, BlueprintDnaRequestPacket value, MessagePackSerializerOptions options)
        {
            // A single-element array holds only the registry id.
            writer.WriteArrayHeader(1);
            writer.Write(value.BlueprintRegistryId);
        }
        public BlueprintDnaRequestPacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            reader.ReadArrayHeader();
            // The header count is ignored and one 32-bit integer is read.
            return new BlueprintDnaRequestPacket { BlueprintRegistryId = reader.ReadInt32() };
        }
    }

    internal sealed class BlueprintDnaResponseFormatter : IMessagePackFormatter<BlueprintDnaResponsePacket>
    {
        public static readonly BlueprintDnaResponseFormatter Instance = new BlueprintDnaResponseFormatter();
        public void Serialize(ref MessagePackWriter writer, BlueprintDnaResponsePacket value, MessagePackSerializerOptions options)
        {
            // Four fields in fixed order; the response echoes BlueprintRegistryId alongside the
            // DNA string.
            writer.WriteArrayHeader(4);
            writer.Write(value.Success);
            writer.Write(value.Error);
            writer.Write(value.BlueprintRegistryId);
            writer.Write(value.DnaString);
        }
        public BlueprintDnaResponsePacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            // All four fields are read unconditionally, with no length check, unlike the save and
            // build response formatters.
            reader.ReadArrayHeader();
            return new BlueprintDnaResponsePacket
            {
                Success = reader.ReadBoolean(),
                Error = reader.ReadString(),
                BlueprintRegistryId = reader.ReadInt32(),
                DnaString = reader.ReadString()
            };
        }
    }

    internal sealed class GetManufactureSessionRequestFormatter : IMessagePackFormatter<GetManufactureSessionRequestPacket>
    {
        public static readonly GetManufactureSessionRequestFormatter Instance = new GetManufactureSessionRequestFormatter();
        public void Serialize(ref MessagePackWriter writer, GetManufactureSessionRequestPacket value, MessagePackSerializerOptions options)
        {
            // Only the RequestId travels in this request.
            writer.WriteArrayHeader(1);
            writer.Write(value.RequestId);
        }
        public GetManufactureSessionRequestPacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            reader.ReadArrayHeader();
            return new GetManufactureSessionRequestPacket
            {
                RequestId = reader.ReadString()
            };
        }
    }

    internal sealed class GetManufactureSessionResponseFormatter : IMessagePackFormatter<GetManufactureSessionResponsePacket>
    {
        public static readonly GetManufactureSessionResponseFormatter Instance = new GetManufactureSessionResponseFormatter();
        public void Serialize(ref MessagePackWriter writer, GetManufactureSessionResponsePacket value, MessagePackSerializerOptions options)
        {
            // Seven elements are written, with Phase as a string and FailureMessage last.
            writer.WriteArrayHeader(7);
            writer.Write(value.Success);
            writer.Write(value.Error);
            writer.Write(value.RequestId);
            writer.Write(value.ShipName);
            writer.Write(value.ReadyAtUtcTicks);
            writer.Write(value.Phase);
            writer.Write(value.FailureMessage);
        }

        public GetManufactureSessionResponsePacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            int len = reader.ReadArrayHeader();
            var p = new GetManufactureSessionResponsePacket
            {
                Success = reader.ReadBoolean(),
                Error = reader.ReadString(),
                RequestId = reader.ReadString(),
                ShipName = reader.ReadString(),
                ReadyAtUtcTicks = reader.ReadInt64(),
                Phase = reader.ReadString()
            };
            // An array of six elements stops after Phase and leaves FailureMessage unset. Seven or
            // more elements read it.
            if (len > 6)
                p.FailureMessage = reader.ReadString();
            return p;
        }
    }
}
