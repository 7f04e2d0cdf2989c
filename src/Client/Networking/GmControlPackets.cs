/*
 * Hand-written MessagePack formatters for three GM control messages, each encoded as a positional
 * array rather than a keyed map. Each Serialize writes nil for a null object; otherwise it writes
 * a fixed-count array header and then the fields in a fixed order, with null strings written as
 * empty strings. Each Deserialize reads the header, assigns fields by array index, skips entries
 * past the known ones, and leaves absent trailing fields at whatever the parameterless constructor
 * sets. The write order in Serialize and the case indices in Deserialize must stay in step, or
 * fields land in the wrong properties or a read fails on a type mismatch. The resolver maps only
 * the two update-status types to their formatters.
 */
using System;
using System.Buffers;
using MessagePack;
using MessagePack.Formatters;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Client.Networking
{
    /// <summary>
    /// Encodes the server settings reply as a 17-element array, with Denied at index 0 and
    /// CanChooseLimit at index 16.
    /// </summary>
    public sealed class GmServerSettingsResponseFormatter : IMessagePackFormatter<GmServerSettingsResponse>
    {
        public static readonly GmServerSettingsResponseFormatter Instance = new GmServerSettingsResponseFormatter();
        /// <summary>
        /// Must equal the number of Write calls after the header, which is 17 for indices 0 through
        /// 16. If the two disagree, the written array is malformed.
        /// </summary>
        private const int FieldCount = 17;

        public void Serialize(ref MessagePackWriter writer, GmServerSettingsResponse value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            writer.WriteArrayHeader(FieldCount);
            writer.Write(value.Denied);
            // A null string goes out as an empty string, so after a round trip the receiver sees
            // "" where the sender had null.
            writer.Write(value.Error ?? string.Empty);
            writer.Write(value.Available);
            writer.Write(value.Name ?? string.Empty);
            writer.Write(value.Tags ?? string.Empty);
            writer.Write(value.Published);
            writer.Write(value.Register);
            writer.Write(value.PublicUrl ?? string.Empty);
            writer.Write(value.JoinCode ?? string.Empty);
            writer.Write(value.Address ?? string.Empty);
            writer.Write(value.GatewayPort);
            writer.Write(value.Registered);
            writer.Write(value.ConnectionDetail ?? string.Empty);
            writer.Write(value.GatesOpen);
            writer.Write(value.Capacity ?? string.Empty);
            writer.Write(value.MaxPlayers);
            writer.Write(value.CanChooseLimit);
        }

        public GmServerSettingsResponse Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
                return null;

            // The count comes from the sender and may differ from FieldCount. For example, a
            // 15-element array fills indices 0 to 14, and MaxPlayers and CanChooseLimit keep their
            // constructor values.
            int count = reader.ReadArrayHeader();
            GmServerSettingsResponse response = new GmServerSettingsResponse();
            for (int i = 0; i < count; i++)
            {
                // The loop index is the field's position in the array, so each case number is the
                // wire position of that property.
                switch (i)
                {
                    case 0:
                        response.Denied = reader.ReadBoolean();
                        break;
                    case 1:
                        response.Error = reader.ReadString();
                        break;
                    case 2:
                        response.Available = reader.ReadBoolean();
                        break;
                    case 3:
                        response.Name = reader.ReadString();
                        break;
                    case 4:
                        response.Tags = reader.ReadString();
                        break;
                    case 5:
                        response.Published = reader.ReadBoolean();
                        break;
                    case 6:
                        response.Register = reader.ReadBoolean();
                        break;
                    case 7:
                        response.PublicUrl = reader.ReadString();
                        break;
                    case 8:
                        response.JoinCode = reader.ReadString();
                        break;
                    case 9:
                        response.Address = reader.ReadString();
                        break;
                    case 10:
                        // GatewayPort and MaxPlayers are read as 32-bit integers. A wire value
                        // outside the Int32 range makes the read throw instead of truncating.
                        response.GatewayPort = reader.ReadInt32();
                        break;
                    case 11:
                        response.Registered = reader.ReadBoolean();
                        break;
                    case 12:
                        response.ConnectionDetail = reader.ReadString();
                        break;
                    case 13:
                        response.GatesOpen = reader.ReadBoolean();
                        break;
                    case 14:
                        response.Capacity = reader.ReadString();
                        break;
                    case 15:
                        response.MaxPlayers = reader.ReadInt32();
                        break;
                    case 16:
                        response.CanChooseLimit = reader.ReadBoolean();
                        break;
                    default:
                        // Entries beyond index 16 are skipped so the reader ends just past this
                        // array, even when a newer sender appends fields.
                        reader.Skip();
                        break;
                }
            }
            return response;
        }
    }

    /// <summary>
    /// Picks formatters for the update-status request and response types by exact type match. Any
    /// other type, including a subclass, gets null.
    /// </summary>
    public sealed class GmUpdateStatusPacketResolver : IFormatterResolver
    {
        public static readonly GmUpdateStatusPacketResolver Instance = new GmUpdateStatusPacketResolver();

        /// <summary>
        /// The private constructor leaves Instance as the only way to get this resolver.
        /// </summary>
        private GmUpdateStatusPacketResolver()
        {
        }

        public IMessagePackFormatter<T> GetFormatter<T>()
        {
            if (typeof(T) == typeof(GmUpdateStatusRequest))
                return (IMessagePackFormatter<T>)(object)GmUpdateStatusRequestFormatter.Instance;
            if (typeof(T) == typeof(GmUpdateStatusResponse))
                return (IMessagePackFormatter<T>)(object)GmUpdateStatusResponseFormatter.Instance;

            // Null tells the caller that this resolver has no formatter for T.
            return null;
        }
    }

    public sealed class GmUpdateStatusRequestFormatter : IMessagePackFormatter<GmUpdateStatusRequest>
    {
        public static readonly GmUpdateStatusRequestFormatter Instance = new GmUpdateStatusRequestFormatter();
        /// <summary>
        /// The request has no payload, so it goes out as an empty array, which is distinct from the
        /// nil written for a null request.
        /// </summary>
        private const int FieldCount = 0;

        public void Serialize(ref MessagePackWriter writer, GmUpdateStatusRequest value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            writer.WriteArrayHeader(FieldCount);
        }

        public GmUpdateStatusRequest Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
                return null;

            int count = reader.ReadArrayHeader();
            // Every incoming element is skipped, so a non-empty array from another sender is still
            // consumed in full. The result is always a fresh, empty request.
            for (int i = 0; i < count; i++)
                reader.Skip();
            return new GmUpdateStatusRequest();
        }
    }

    public sealed class GmUpdateStatusResponseFormatter : IMessagePackFormatter<GmUpdateStatusResponse>
    {
        public static readonly GmUpdateStatusResponseFormatter Instance = new GmUpdateStatusResponseFormatter();
        /// <summary>
        /// Indices 0 through 9. PendingSql at 5 and AppliedSql at 6 are nested string arrays, not
        /// scalars.
        /// </summary>
        private const int FieldCount = 10;

        public void Serialize(ref MessagePackWriter writer, GmUpdateStatusResponse value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            writer.WriteArrayHeader(FieldCount);
            writer.Write(value.Denied);
            writer.Write(value.Error ?? string.Empty);
            writer.Write(value.Version ?? string.Empty);
            writer.Write(value.Built ?? string.Empty);
            writer.Write(value.Channel ?? string.Empty);
            // The two SQL lists use the helper below. A null list is written as nil, not as an
            // empty array.
            WriteStringArray(ref writer, value.PendingSql);
            WriteStringArray(ref writer, value.AppliedSql);
            writer.Write(value.LatestVersion ?? string.Empty);
            writer.Write(value.UpdateAvailable);
            writer.Write(value.UpdateCheckError ?? string.Empty);
        }

        public GmUpdateStatusResponse Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
                return null;

            int count = reader.ReadArrayHeader();
            GmUpdateStatusResponse response = new GmUpdateStatusResponse();
            for (int i = 0; i < count; i++)
            {
                switch (i)
                {
                    case 0:
                        response.Denied = reader.ReadBoolean();
                        break;
                    case 1:
                        response.Error = reader.ReadString();
                        break;
                    case 2:
                        response.Version = reader.ReadString();
                        break;
                    case 3:
                        response.Built = reader.ReadString();
                        break;
                    case 4:
                        response.Channel = reader.ReadString();
                        break;
                    case 5:
                        // A nil list on the wire comes back as an empty array, so after decoding
                        // PendingSql and AppliedSql are never null, even when the sender's were.
                        response.PendingSql = ReadStringArray(ref reader);
                        break;
                    case 6:
                        response.AppliedSql = ReadStringArray(ref reader);
                        break;
                    case 7:
                        response.LatestVersion = reader.ReadString();
                        break;
                    case 8:
                        response.UpdateAvailable = reader.ReadBoolean();
                        break;
                    case 9:
                        response.UpdateCheckError = reader.ReadString();
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }
            return response;
        }

        /// <summary>
        /// Writes nil for a null array. Otherwise it writes a length header and each element, with
        /// null elements turned into empty strings.
        /// </summary>
        private static void WriteStringArray(ref MessagePackWriter writer, string[] values)
        {
            if (values == null)
            {
                writer.WriteNil();
                return;
            }

            writer.WriteArrayHeader(values.Length);
            for (int i = 0; i < values.Length; i++)
                writer.Write(values[i] ?? string.Empty);
        }

        private static string[] ReadStringArray(ref MessagePackReader reader)
        {
            // Nil and an empty array both decode to a zero-length array, so the receiver cannot
            // tell whether the sender's list was null or empty.
            if (reader.TryReadNil())
                return Array.Empty<string>();

            int count = reader.ReadArrayHeader();
            // The array is sized from the header the sender wrote before any element is read.
            string[] values = new string[count];
            for (int i = 0; i < count; i++)
                values[i] = reader.ReadString() ?? string.Empty;
            return values;
        }
    }
}
