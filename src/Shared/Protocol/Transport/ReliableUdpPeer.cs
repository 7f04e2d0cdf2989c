using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace VelteDor.Shared.Protocol.Transport
{
    /// <summary>
    /// Reliability layer for one UDP peer. Every datagram starts with a 6-byte header:
    /// [magic 0xB7][kind][channel][sequence, 3 bytes little-endian]. Kind 0 is data, kind 1 an ack
    /// of the sequence in the header. ReliableOrdered data is numbered, acknowledged, resent until
    /// acknowledged and delivered in order exactly once; Unreliable data is delivered as it comes.
    /// Not thread-safe: the caller locks.
    /// </summary>
    public class ReliableUdpPeer
    {
        private const byte Magic = 0xB7;
        private const byte KindData = 0;
        private const byte KindAck = 1;
        private const int HeaderSize = 6;
        private const int SequenceMask = 0xFFFFFF;

        /// <summary>A reliable segment not acknowledged for this long is sent again.</summary>
        public const double RetransmitIntervalSeconds = 0.25;

        /// <summary>After this many sends without an ack the peer counts as gone.</summary>
        public const int MaxSendAttempts = 40;

        private sealed class Pending
        {
            public byte[] Datagram;
            public double LastSentAt;
            public int Attempts;
        }

        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private readonly SortedDictionary<int, Pending> _unacked = new SortedDictionary<int, Pending>();
        private readonly Dictionary<int, byte[]> _outOfOrder = new Dictionary<int, byte[]>();
        private int _nextSendSequence;
        private int _nextExpectedSequence;

        /// <summary>True once a reliable segment went unacknowledged for MaxSendAttempts sends.</summary>
        public bool PeerIsGone { get; private set; }

        /// <summary>Forgets all sequence state, pending segments and buffered arrivals.</summary>
        public void Reset()
        {
            _unacked.Clear();
            _outOfOrder.Clear();
            _nextSendSequence = 0;
            _nextExpectedSequence = 0;
            PeerIsGone = false;
        }

        /// <summary>Wraps one message for sending; reliable messages are kept until acknowledged.</summary>
        public byte[] Frame(byte[] data, UdpChannel channel)
        {
            int sequence = 0;
            if (channel == UdpChannel.ReliableOrdered)
            {
                sequence = _nextSendSequence;
                _nextSendSequence = (_nextSendSequence + 1) & SequenceMask;
            }

            byte[] datagram = BuildHeader(KindData, channel, sequence, data?.Length ?? 0);
            if (data != null)
                Buffer.BlockCopy(data, 0, datagram, HeaderSize, data.Length);

            if (channel == UdpChannel.ReliableOrdered)
                _unacked[sequence] = new Pending { Datagram = datagram, LastSentAt = Now, Attempts = 1 };
            return datagram;
        }

        /// <summary>The reliable segments due for another send.</summary>
        public List<byte[]> CollectRetransmissions()
        {
            var due = new List<byte[]>();
            double now = Now;
            foreach (Pending pending in _unacked.Values)
            {
                if (now - pending.LastSentAt < RetransmitIntervalSeconds)
                    continue;
                if (pending.Attempts >= MaxSendAttempts)
                {
                    PeerIsGone = true;
                    continue;
                }
                pending.LastSentAt = now;
                pending.Attempts++;
                due.Add(pending.Datagram);
            }
            return due;
        }

        public static bool IsFramed(byte[] buffer, int length)
        {
            return buffer != null && length >= HeaderSize && length <= buffer.Length && buffer[0] == Magic
                && (buffer[1] == KindData || buffer[1] == KindAck)
                && (buffer[2] == (byte)UdpChannel.Unreliable || buffer[2] == (byte)UdpChannel.ReliableOrdered);
        }

        /// <summary>
        /// Reads one datagram. Delivered holds the messages now ready, in order; acks holds the
        /// datagrams to send back. False for a datagram that is not framed.
        /// </summary>
        public bool TryUnframe(byte[] buffer, int length, out List<byte[]> delivered, out List<byte[]> acks)
        {
            delivered = new List<byte[]>();
            acks = new List<byte[]>();
            if (!IsFramed(buffer, length))
                return false;

            byte kind = buffer[1];
            var channel = (UdpChannel)buffer[2];
            int sequence = buffer[3] | (buffer[4] << 8) | (buffer[5] << 16);

            if (kind == KindAck)
            {
                _unacked.Remove(sequence);
                return true;
            }

            var payload = new byte[length - HeaderSize];
            Buffer.BlockCopy(buffer, HeaderSize, payload, 0, payload.Length);
            if (channel == UdpChannel.Unreliable)
            {
                delivered.Add(payload);
                return true;
            }

            // Every reliable arrival is acknowledged, duplicates too, so the sender stops resending.
            acks.Add(BuildHeader(KindAck, channel, sequence, 0));
            int ahead = (sequence - _nextExpectedSequence) & SequenceMask;
            if (ahead == 0)
            {
                delivered.Add(payload);
                _nextExpectedSequence = (_nextExpectedSequence + 1) & SequenceMask;
                while (_outOfOrder.TryGetValue(_nextExpectedSequence, out byte[] next))
                {
                    _outOfOrder.Remove(_nextExpectedSequence);
                    delivered.Add(next);
                    _nextExpectedSequence = (_nextExpectedSequence + 1) & SequenceMask;
                }
            }
            else if (ahead < SequenceMask / 2)
            {
                _outOfOrder[sequence] = payload;
            }
            return true;
        }

        /// <summary>
        /// High-rate state that a newer copy replaces (input, snapshots, keep-alives) goes unreliable;
        /// everything else is reliable and ordered.
        /// </summary>
        public static UdpChannel ChannelFor(NetMsgId msgId)
        {
            switch (msgId)
            {
                case NetMsgId.InputCmd:
                case NetMsgId.WorldSnapshot:
                case NetMsgId.Ping:
                case NetMsgId.Pong:
                    return UdpChannel.Unreliable;
                default:
                    return UdpChannel.ReliableOrdered;
            }
        }

        private double Now => _clock.Elapsed.TotalSeconds;

        private static byte[] BuildHeader(byte kind, UdpChannel channel, int sequence, int payloadLength)
        {
            var datagram = new byte[HeaderSize + payloadLength];
            datagram[0] = Magic;
            datagram[1] = kind;
            datagram[2] = (byte)channel;
            datagram[3] = (byte)(sequence & 0xFF);
            datagram[4] = (byte)((sequence >> 8) & 0xFF);
            datagram[5] = (byte)((sequence >> 16) & 0xFF);
            return datagram;
        }
    }
}
