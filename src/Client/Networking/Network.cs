/*
 * Gives MessagePack a hand-written wire format for UninstallModulePacket. The resolver hands out
 * the formatter for that one type and returns null for every other type, so it can sit beside
 * other resolvers in a composite. The formatter writes the packet as a five-element array and
 * reads it back by position, so arrays that are shorter or longer still decode.
 */
using MessagePack;
using MessagePack.Formatters;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Client.Networking
{
    public class UninstallModulePacketResolver : IFormatterResolver
    {
        public static readonly UninstallModulePacketResolver Instance = new UninstallModulePacketResolver();

        private UninstallModulePacketResolver() { }

        public IMessagePackFormatter<T> GetFormatter<T>()
        {
            if (typeof(T) == typeof(UninstallModulePacket))
                return (IMessagePackFormatter<T>)(object)UninstallModulePacketFormatter.Instance;
            return null;
        }
    }

    public class UninstallModulePacketFormatter : IMessagePackFormatter<UninstallModulePacket>
    {
        public static readonly UninstallModulePacketFormatter Instance = new UninstallModulePacketFormatter();

        public void Serialize(ref MessagePackWriter writer,
                              UninstallModulePacket value,
                              MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            // This element order is the contract with the case indices in Deserialize: PrefabName,
            // TargetPosition, TargetRotation, ServiceProviderId, RequestId. Changing the order on
            // either side breaks the other.
            writer.WriteArrayHeader(5);
            writer.Write(value.PrefabName);
            // The Vec3f values go through whatever formatter the options' resolver supplies, so
            // the options in use must also resolve Vec3f.
            options.Resolver.GetFormatter<Vec3f>()
                .Serialize(ref writer, value.TargetPosition, options);
            options.Resolver.GetFormatter<Vec3f>()
                .Serialize(ref writer, value.TargetRotation, options);
            writer.Write(value.ServiceProviderId);
            writer.Write(value.RequestId);
        }

        public UninstallModulePacket Deserialize(ref MessagePackReader reader,
                                                 MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
                return null;

            int count = reader.ReadArrayHeader();
            var packet = new UninstallModulePacket();

            // Reads only as many elements as the header declares. With a three-element array the
            // two id strings keep their defaults, and a sixth or later element is skipped, so
            // input with extra trailing fields still decodes.
            for (int i = 0; i < count; i++)
            {
                switch (i)
                {
                    case 0:
                        packet.PrefabName = reader.ReadString();
                        break;
                    case 1:
                        packet.TargetPosition = options.Resolver.GetFormatter<Vec3f>()
                            .Deserialize(ref reader, options);
                        break;
                    case 2:
                        packet.TargetRotation = options.Resolver.GetFormatter<Vec3f>()
                            .Deserialize(ref reader, options);
                        break;
                    case 3:
                        packet.ServiceProviderId = reader.ReadString();
                        break;
                    case 4:
                        packet.RequestId = reader.ReadString();
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }

            return packet;
        }
    }
}
