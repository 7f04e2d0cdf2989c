// Stand-in for the game's servers: the wire helpers, built on the project's own PacketCodec and
// the client's resolver chain so both ends read and write the same bytes.
using System;
using MessagePack;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Serialization;

namespace VelteDor.Stubs.GameServer
{
    /// <summary>Packet framing and body (de)serialization shared by every service of the stand-in.</summary>
    public static class Wire
    {
        private static readonly object InitGate = new object();
        private static bool _initialized;

        /// <summary>Installs the client's resolver chain into PacketCodec.Options (once per process).</summary>
        public static void Initialize()
        {
            lock (InitGate)
            {
                if (_initialized) return;
                _initialized = true;
                VelteDor.Client.Networking.MessagePackInitializer.Initialize();
                PacketCodec.OnDecodeError = msg => Log.Warn("Wire", msg);
            }
        }

        public static byte[] Encode<T>(NetMsgId id, T body) => PacketCodec.Encode(id, body);

        /// <summary>Reads the id from the 3-byte header without decoding the body.</summary>
        public static bool TryHeader(byte[] packet, out NetMsgId id)
        {
            id = default;
            if (packet == null || packet.Length < 3 || packet[0] != 1) return false;
            id = (NetMsgId)(ushort)(packet[1] | (packet[2] << 8));
            return true;
        }

        /// <summary>Deserializes the body after the header as T with the codec's options.</summary>
        public static T Body<T>(byte[] packet)
        {
            var body = new ReadOnlyMemory<byte>(packet, 3, packet.Length - 3);
            return MessagePackSerializer.Deserialize<T>(body, PacketCodec.Options);
        }

        public static long NowMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }

    /// <summary>One line per message on the console, prefixed like the project's logs.</summary>
    public static class Log
    {
        public static bool Quiet { get; set; }
        private static readonly object Gate = new object();

        public static void Info(string who, string msg)
        {
            if (Quiet) return;
            lock (Gate) Console.WriteLine($"[{who}] {msg}");
        }

        public static void Warn(string who, string msg)
        {
            lock (Gate) Console.WriteLine($"[{who}] WARNING: {msg}");
        }

        /// <summary>Always printed, even when quiet (the verification code stands in for the e-mail).</summary>
        public static void Always(string who, string msg)
        {
            lock (Gate) Console.WriteLine($"[{who}] {msg}");
        }
    }
}
