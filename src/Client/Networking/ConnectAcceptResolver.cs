/*
 * Supplies a ConnectAccept formatter from the shared protocol formatters namespace and builds a
 * new one on each call. Every other type gets null, so a composite resolver can fall through to
 * its next resolver.
 */
using MessagePack;
using MessagePack.Formatters;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Client.Networking
{
    public sealed class ConnectAcceptResolver : IFormatterResolver
    {
        private ConnectAcceptResolver() { }

        public IMessagePackFormatter<T> GetFormatter<T>()
        {
            if (typeof(T) == typeof(ConnectAccept)) return (IMessagePackFormatter<T>)(object)new global::VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages.ConnectAcceptFormatter();
            return null;
        }

        public static readonly ConnectAcceptResolver Instance = new ConnectAcceptResolver();
    }
}
