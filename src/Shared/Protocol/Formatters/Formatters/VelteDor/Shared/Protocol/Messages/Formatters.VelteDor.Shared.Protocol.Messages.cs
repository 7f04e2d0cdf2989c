/*
 * Converts the game's network message objects to and from MessagePack, encoding each object as a
 * fixed-length array in which each position stands for one member. Serialize writes a nil for a
 * null object; otherwise it writes an array header and then the members in a set order.
 * Deserialize reads the header length and fills a new object slot by slot through a switch on the
 * position. Members that aren't written directly, such as strings, Guids, vectors, lists,
 * dictionaries and enums, go to formatters fetched from the options' resolver. Positions a type
 * doesn't know are skipped, and absent ones keep the object's initial values, so arrays that are
 * longer or shorter than expected still decode. The GM user action enum formatter writes its value
 * as a single byte rather than an array.
 */
namespace VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages
{
    using System;
    using System.Buffers;
    using System.Collections.Generic;
    using MessagePack;

    /// <summary>
    /// Encodes a structure spawn request as an 11-element array. The order is prefab name,
    /// position, structure and shield health, three resistances, despawn time, respawn flag,
    /// respawn delay and drop table id. The write order in Serialize and the case numbers in
    /// Deserialize must agree at every position, because the reader matches values only by
    /// position.
    /// </summary>
    public sealed class GmStructureSpawnRequestFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::VelteDor.Shared.Protocol.Messages.GmStructureSpawnRequest>
    {
        public void Serialize(ref MessagePackWriter writer, global::VelteDor.Shared.Protocol.Messages.GmStructureSpawnRequest value, global::MessagePack.MessagePackSerializerOptions options)
        {
            // A null request becomes a single nil token with no array header, and Deserialize
            // turns that token back into null through TryReadNil.
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            // The resolver supplies the formatters for the string and Vec3f members.
            // GetFormatterWithVerify throws when the resolver has no formatter for the requested
            // type.
            var formatterResolver = options.Resolver;
            // This count must equal the number of values written below. If the header said 11 but
            // only 10 values followed, a reader would take the next token in the stream as the
            // drop table id.
            writer.WriteArrayHeader(11);
            formatterResolver.GetFormatterWithVerify<global::System.String>().Serialize(ref writer, value.PrefabName, options);
            formatterResolver.GetFormatterWithVerify<global::VelteDor.Shared.Protocol.Vec3f>().Serialize(ref writer, value.Position, options);
            // Positions 2 to 7 and position 9 are read back with ReadSingle. The boolean respawn
            // flag sits between them at position 8, so inserting a member here shifts every later
            // position.
            writer.Write(value.StructureHp);
            writer.Write(value.ShieldHp);
            writer.Write(value.ResistancePem);
            writer.Write(value.ResistanceKinetic);
            writer.Write(value.ResistanceHeat);
            writer.Write(value.DespawnTimeSeconds);
            writer.Write(value.RespawnOnDestroy);
            writer.Write(value.RespawnDelaySeconds);
            formatterResolver.GetFormatterWithVerify<global::System.String>().Serialize(ref writer, value.DropTableId, options);
        }

        /// <summary>
        /// Rebuilds a request from whatever array length the sender used, member by member in
        /// position order.
        /// </summary>
        public global::VelteDor.Shared.Protocol.Messages.GmStructureSpawnRequest Deserialize(ref MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
        {
            // A nil token in place of the array yields a null request rather than an object with
            // initial values.
            if (reader.TryReadNil())
            {
                return null;
            }

            // DepthStep raises the reader's nesting depth and throws once the maximum depth in the
            // security options is exceeded. The decrement before the return brings the depth back
            // down for the caller's next value.
            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            // The length comes from the data, not from the 11 that Serialize writes. With a length
            // of 3, only PrefabName, Position and StructureHp are set, and the other eight members
            // keep the values the parameterless constructor gave them.
            var length = reader.ReadArrayHeader();
            // The object is created before any element is read, so every member the data lacks
            // stays at its initial value.
            var ____result = new global::VelteDor.Shared.Protocol.Messages.GmStructureSpawnRequest();

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        ____result.PrefabName = formatterResolver.GetFormatterWithVerify<global::System.String>().Deserialize(ref reader, options);
                        break;
                    case 1:
                        ____result.Position = formatterResolver.GetFormatterWithVerify<global::VelteDor.Shared.Protocol.Vec3f>().Deserialize(ref reader, options);
                        break;
                    case 2:
                        ____result.StructureHp = reader.ReadSingle();
                        break;
                    case 3:
                        ____result.ShieldHp = reader.ReadSingle();
                        break;
                    case 4:
                        ____result.ResistancePem = reader.ReadSingle();
                        break;
                    case 5:
                        ____result.ResistanceKinetic = reader.ReadSingle();
                        break;
                    case 6:
                        ____result.ResistanceHeat = reader.ReadSingle();
                        break;
                    case 7:
                        ____result.DespawnTimeSeconds = reader.ReadSingle();
                        break;
                    case 8:
                        ____result.RespawnOnDestroy = reader.ReadBoolean();
                        break;
                    case 9:
                        ____result.RespawnDelaySeconds = reader.ReadSingle();
                        break;
                    case 10:
                        ____result.DropTableId = formatterResolver.GetFormatterWithVerify<global::System.String>().Deserialize(ref reader, options);
                        break;
                    // Positions 11 and above belong to no member. Skip consumes the whole value,
                    // including any nested array or map, so the reader stays aligned. With a
                    // length of 13, positions 11 and 12 are skipped and the request is otherwise
                    // decoded normally.
                    default:
                        reader.Skip();
                        break;
                }
            }

            // Undoes the DepthStep increment so the depth count is balanced when control returns
            // to the caller.
            reader.Depth--;
            return ____result;
        }
    }

    /// <summary>
    /// Encodes a structure spawn reply as a 4-element array: success flag, entity id, error text
    /// and denied flag.
    /// </summary>
    public sealed class GmStructureSpawnResponseFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::VelteDor.Shared.Protocol.Messages.GmStructureSpawnResponse>
    {
        public void Serialize(ref MessagePackWriter writer, global::VelteDor.Shared.Protocol.Messages.GmStructureSpawnResponse value, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            var formatterResolver = options.Resolver;
            // Success at position 0 and Denied at position 3 are booleans, and EntityId at
            // position 1 is an integer. Only the Error string needs a formatter from the resolver.
            writer.WriteArrayHeader(4);
            writer.Write(value.Success);
            // The writer picks the shortest MessagePack integer form that holds the value, so an
            // id of 42 takes one byte. ReadInt32 on the reading side accepts any integer encoding
            // whose value fits in 32 bits.
            writer.Write(value.EntityId);
            formatterResolver.GetFormatterWithVerify<global::System.String>().Serialize(ref writer, value.Error, options);
            writer.Write(value.Denied);
        }

        public global::VelteDor.Shared.Protocol.Messages.GmStructureSpawnResponse Deserialize(ref MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            // A reply sent with only two elements leaves Error and Denied at whatever the
            // constructor set.
            var length = reader.ReadArrayHeader();
            var ____result = new global::VelteDor.Shared.Protocol.Messages.GmStructureSpawnResponse();

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        ____result.Success = reader.ReadBoolean();
                        break;
                    case 1:
                        ____result.EntityId = reader.ReadInt32();
                        break;
                    case 2:
                        ____result.Error = formatterResolver.GetFormatterWithVerify<global::System.String>().Deserialize(ref reader, options);
                        break;
                    case 3:
                        ____result.Denied = reader.ReadBoolean();
                        break;
                    // Extra positions beyond 3 are consumed whole, so a longer reply still leaves
                    // the reader at the next token.
                    default:
                        reader.Skip();
                        break;
                }
            }

            reader.Depth--;
            return ____result;
        }
    }

    /// <summary>
    /// Encodes a GM action against a user account as a 5-element array: target account Guid, action
    /// kind, reason text, target role number and duration in days.
    /// </summary>
    public sealed class GmUserActionRequestFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::VelteDor.Shared.Protocol.Messages.GmUserActionRequest>
    {
        public void Serialize(ref MessagePackWriter writer, global::VelteDor.Shared.Protocol.Messages.GmUserActionRequest value, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            var formatterResolver = options.Resolver;
            writer.WriteArrayHeader(5);
            // The Guid and the action enum are encoded by whichever formatters the resolver
            // returns for those types, so the bytes at positions 0 and 1 depend on the resolver in
            // the options.
            formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.TargetAccountId, options);
            formatterResolver.GetFormatterWithVerify<global::VelteDor.Shared.Protocol.Messages.GmUserActionType>().Serialize(ref writer, value.Action, options);
            formatterResolver.GetFormatterWithVerify<global::System.String>().Serialize(ref writer, value.Reason, options);
            // TargetRole and DurationDays are plain integers, read back with ReadInt32 at
            // positions 3 and 4. A duration of 7 is written as a single positive-fixint byte.
            writer.Write(value.TargetRole);
            writer.Write(value.DurationDays);
        }

        public global::VelteDor.Shared.Protocol.Messages.GmUserActionRequest Deserialize(ref MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            // A request whose array stops after position 2 leaves TargetRole and DurationDays at
            // their constructor values.
            var length = reader.ReadArrayHeader();
            var ____result = new global::VelteDor.Shared.Protocol.Messages.GmUserActionRequest();

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        ____result.TargetAccountId = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                        break;
                    case 1:
                        ____result.Action = formatterResolver.GetFormatterWithVerify<global::VelteDor.Shared.Protocol.Messages.GmUserActionType>().Deserialize(ref reader, options);
                        break;
                    case 2:
                        ____result.Reason = formatterResolver.GetFormatterWithVerify<global::System.String>().Deserialize(ref reader, options);
                        break;
                    case 3:
                        ____result.TargetRole = reader.ReadInt32();
                        break;
                    case 4:
                        ____result.DurationDays = reader.ReadInt32();
                        break;
                    // Positions past 4 are skipped whole, which keeps the reader aligned with the
                    // following message data.
                    default:
                        reader.Skip();
                        break;
                }
            }

            reader.Depth--;
            return ____result;
        }
    }

    /// <summary>
    /// Encodes the reply to a GM user action as a 4-element array: success flag, error text, denied
    /// flag and a message string.
    /// </summary>
    public sealed class GmUserActionResponseFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::VelteDor.Shared.Protocol.Messages.GmUserActionResponse>
    {
        public void Serialize(ref MessagePackWriter writer, global::VelteDor.Shared.Protocol.Messages.GmUserActionResponse value, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            var formatterResolver = options.Resolver;
            // Error at position 1 and Message at position 3 are both strings. If the write order
            // and the case numbers disagreed, decoding would not fail; it would put each text in
            // the other's member.
            writer.WriteArrayHeader(4);
            writer.Write(value.Success);
            formatterResolver.GetFormatterWithVerify<global::System.String>().Serialize(ref writer, value.Error, options);
            writer.Write(value.Denied);
            formatterResolver.GetFormatterWithVerify<global::System.String>().Serialize(ref writer, value.Message, options);
        }

        public global::VelteDor.Shared.Protocol.Messages.GmUserActionResponse Deserialize(ref MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            // The same depth bookkeeping as the other formatters applies: step in here, decrement
            // before returning.
            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            var length = reader.ReadArrayHeader();
            var ____result = new global::VelteDor.Shared.Protocol.Messages.GmUserActionResponse();

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        ____result.Success = reader.ReadBoolean();
                        break;
                    case 1:
                        ____result.Error = formatterResolver.GetFormatterWithVerify<global::System.String>().Deserialize(ref reader, options);
                        break;
                    case 2:
                        ____result.Denied = reader.ReadBoolean();
                        break;
                    case 3:
                        ____result.Message = formatterResolver.GetFormatterWithVerify<global::System.String>().Deserialize(ref reader, options);
                        break;
                    // Unknown positions are skipped value by value until the header's count is
                    // reached.
                    default:
                        reader.Skip();
                        break;
                }
            }

            reader.Depth--;
            return ____result;
        }
    }

    /// <summary>
    /// Encodes the GM user action kind as a bare integer with no array and no nil handling, since
    /// an enum value can't be null.
    /// </summary>
    public sealed class GmUserActionTypeFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::VelteDor.Shared.Protocol.Messages.GmUserActionType>
    {

        /// <summary>
        /// The value is cast to a byte before writing. A member whose numeric value is 2 goes out
        /// as one positive-fixint byte, which is also the whole wire form of the action in a
        /// request.
        /// </summary>
        public void Serialize(ref MessagePackWriter writer, global::VelteDor.Shared.Protocol.Messages.GmUserActionType value, global::MessagePack.MessagePackSerializerOptions options)
        {
            writer.Write((byte)value);
        }

        /// <summary>
        /// ReadByte accepts any MessagePack integer that fits in 0 to 255, and the result is cast
        /// straight back to the enum type.
        /// </summary>
        public global::VelteDor.Shared.Protocol.Messages.GmUserActionType Deserialize(ref MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
        {
            return (global::VelteDor.Shared.Protocol.Messages.GmUserActionType)reader.ReadByte();
        }
    }

    /// <summary>
    /// Encodes a user search request as a 1-element array holding the query text. Wrapping the
    /// single member in an array lets later members be appended at new positions.
    /// </summary>
    public sealed class GmUserSearchRequestFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::VelteDor.Shared.Protocol.Messages.GmUserSearchRequest>
    {
        public void Serialize(ref MessagePackWriter writer, global::VelteDor.Shared.Protocol.Messages.GmUserSearchRequest value, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            var formatterResolver = options.Resolver;
            // The header is written even when Query is null. A request with a null query therefore
            // stays distinct from a null request, which is a bare nil with no header.
            writer.WriteArrayHeader(1);
            formatterResolver.GetFormatterWithVerify<global::System.String>().Serialize(ref writer, value.Query, options);
        }

        public global::VelteDor.Shared.Protocol.Messages.GmUserSearchRequest Deserialize(ref MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            // A zero-length array is valid and yields a request whose Query keeps its constructor
            // value.
            var length = reader.ReadArrayHeader();
            var ____result = new global::VelteDor.Shared.Protocol.Messages.GmUserSearchRequest();

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        ____result.Query = formatterResolver.GetFormatterWithVerify<global::System.String>().Deserialize(ref reader, options);
                        break;
                    // Any element after the query is consumed and ignored.
                    default:
                        reader.Skip();
                        break;
                }
            }

            reader.Depth--;
            return ____result;
        }
    }

    /// <summary>
    /// Encodes search results as a 3-element array: the list of matched users, error text and
    /// denied flag.
    /// </summary>
    public sealed class GmUserSearchResponseFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::VelteDor.Shared.Protocol.Messages.GmUserSearchResponse>
    {
        public void Serialize(ref MessagePackWriter writer, global::VelteDor.Shared.Protocol.Messages.GmUserSearchResponse value, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            var formatterResolver = options.Resolver;
            writer.WriteArrayHeader(3);
            // The whole result list is one element at position 0, so the outer header stays 3
            // however many users match. The list's own encoding comes from the resolver's list
            // formatter.
            formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::VelteDor.Shared.Protocol.Messages.GmUserSearchResultDto>>().Serialize(ref writer, value.Results, options);
            formatterResolver.GetFormatterWithVerify<global::System.String>().Serialize(ref writer, value.Error, options);
            writer.Write(value.Denied);
        }

        public global::VelteDor.Shared.Protocol.Messages.GmUserSearchResponse Deserialize(ref MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            // A reply of length 1 carries only Results and leaves Error and Denied at their
            // constructor values.
            var length = reader.ReadArrayHeader();
            var ____result = new global::VelteDor.Shared.Protocol.Messages.GmUserSearchResponse();

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        // The list formatter reads the nested sequence in full before position 1
                        // is read, so Error and Denied always follow the last result entry in the
                        // data.
                        ____result.Results = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::VelteDor.Shared.Protocol.Messages.GmUserSearchResultDto>>().Deserialize(ref reader, options);
                        break;
                    case 1:
                        ____result.Error = formatterResolver.GetFormatterWithVerify<global::System.String>().Deserialize(ref reader, options);
                        break;
                    case 2:
                        ____result.Denied = reader.ReadBoolean();
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }

            reader.Depth--;
            return ____result;
        }
    }

    /// <summary>
    /// Encodes one matched user as a 7-element array: account Guid, username, display name, role
    /// number, status number, online flag and role expiry in Unix milliseconds.
    /// </summary>
    public sealed class GmUserSearchResultDtoFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::VelteDor.Shared.Protocol.Messages.GmUserSearchResultDto>
    {
        public void Serialize(ref MessagePackWriter writer, global::VelteDor.Shared.Protocol.Messages.GmUserSearchResultDto value, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            var formatterResolver = options.Resolver;
            writer.WriteArrayHeader(7);
            formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.AccountId, options);
            formatterResolver.GetFormatterWithVerify<global::System.String>().Serialize(ref writer, value.Username, options);
            formatterResolver.GetFormatterWithVerify<global::System.String>().Serialize(ref writer, value.DisplayName, options);
            // Role and Status are written as plain integers, so the wire carries only their
            // numbers, read back with ReadInt32 at positions 3 and 4.
            writer.Write(value.Role);
            writer.Write(value.Status);
            writer.Write(value.IsOnline);
            // RoleExpiresAtUnixMs is read back with ReadInt64. Millisecond counts pass 2^31 (about
            // 2.1 billion) after under 25 days, so a 32-bit read would overflow for such values.
            writer.Write(value.RoleExpiresAtUnixMs);
        }

        public global::VelteDor.Shared.Protocol.Messages.GmUserSearchResultDto Deserialize(ref MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            // Each entry in the search reply's list passes through this method with its own
            // length. A shorter entry leaves its trailing members unset without affecting
            // neighbouring entries.
            var length = reader.ReadArrayHeader();
            var ____result = new global::VelteDor.Shared.Protocol.Messages.GmUserSearchResultDto();

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        ____result.AccountId = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                        break;
                    case 1:
                        ____result.Username = formatterResolver.GetFormatterWithVerify<global::System.String>().Deserialize(ref reader, options);
                        break;
                    case 2:
                        ____result.DisplayName = formatterResolver.GetFormatterWithVerify<global::System.String>().Deserialize(ref reader, options);
                        break;
                    case 3:
                        ____result.Role = reader.ReadInt32();
                        break;
                    case 4:
                        ____result.Status = reader.ReadInt32();
                        break;
                    case 5:
                        ____result.IsOnline = reader.ReadBoolean();
                        break;
                    case 6:
                        ____result.RoleExpiresAtUnixMs = reader.ReadInt64();
                        break;
                    // Surplus positions in an entry are skipped so the list formatter resumes at
                    // the next entry.
                    default:
                        reader.Skip();
                        break;
                }
            }

            reader.Depth--;
            return ____result;
        }
    }

    /// <summary>
    /// Encodes one player input command as a 10-element array. It holds three integers (player,
    /// command id, client tick), four floats (two move axes, yaw, pitch), then buttons, position
    /// and rotation.
    /// </summary>
    public sealed class InputCmdFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::VelteDor.Shared.Protocol.Messages.InputCmd>
    {
        public void Serialize(ref MessagePackWriter writer, global::VelteDor.Shared.Protocol.Messages.InputCmd value, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            var formatterResolver = options.Resolver;
            // Positions 0 to 2 are read with ReadInt32 and positions 3 to 6 with ReadSingle.
            // Positions 7 to 9 use the resolver's formatters for InputButtons, Vec3f and Quatf.
            writer.WriteArrayHeader(10);
            writer.Write(value.PlayerId);
            writer.Write(value.CmdId);
            writer.Write(value.ClientTick);
            writer.Write(value.MoveX);
            writer.Write(value.MoveY);
            writer.Write(value.Yaw);
            writer.Write(value.Pitch);
            // The inner layout of the buttons, position and rotation values is decided by the
            // formatters the resolver returns for their types, not by this class.
            formatterResolver.GetFormatterWithVerify<global::VelteDor.Shared.Protocol.InputButtons>().Serialize(ref writer, value.Buttons, options);
            formatterResolver.GetFormatterWithVerify<global::VelteDor.Shared.Protocol.Vec3f>().Serialize(ref writer, value.Position, options);
            formatterResolver.GetFormatterWithVerify<global::VelteDor.Shared.Protocol.Quatf>().Serialize(ref writer, value.Rotation, options);
        }

        public global::VelteDor.Shared.Protocol.Messages.InputCmd Deserialize(ref MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            // A command sent with 7 elements still carries ids, tick, movement and look angles.
            // Buttons, Position and Rotation then keep their constructor values.
            var length = reader.ReadArrayHeader();
            var ____result = new global::VelteDor.Shared.Protocol.Messages.InputCmd();

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        ____result.PlayerId = reader.ReadInt32();
                        break;
                    case 1:
                        ____result.CmdId = reader.ReadInt32();
                        break;
                    case 2:
                        ____result.ClientTick = reader.ReadInt32();
                        break;
                    case 3:
                        ____result.MoveX = reader.ReadSingle();
                        break;
                    case 4:
                        ____result.MoveY = reader.ReadSingle();
                        break;
                    case 5:
                        ____result.Yaw = reader.ReadSingle();
                        break;
                    case 6:
                        ____result.Pitch = reader.ReadSingle();
                        break;
                    case 7:
                        ____result.Buttons = formatterResolver.GetFormatterWithVerify<global::VelteDor.Shared.Protocol.InputButtons>().Deserialize(ref reader, options);
                        break;
                    case 8:
                        ____result.Position = formatterResolver.GetFormatterWithVerify<global::VelteDor.Shared.Protocol.Vec3f>().Deserialize(ref reader, options);
                        break;
                    case 9:
                        ____result.Rotation = formatterResolver.GetFormatterWithVerify<global::VelteDor.Shared.Protocol.Quatf>().Deserialize(ref reader, options);
                        break;
                    // Positions beyond 9 are skipped whole, which keeps the reader aligned when
                    // the command carries extra trailing values.
                    default:
                        reader.Skip();
                        break;
                }
            }

            reader.Depth--;
            return ____result;
        }
    }

    /// <summary>
    /// Encodes an item move between storages as a 5-element array: item instance id, target storage
    /// id, source storage id, request Guid and unit count.
    /// </summary>
    public sealed class InventoryMovePacketFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::VelteDor.Shared.Protocol.Messages.InventoryMovePacket>
    {
        public void Serialize(ref MessagePackWriter writer, global::VelteDor.Shared.Protocol.Messages.InventoryMovePacket value, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            var formatterResolver = options.Resolver;
            writer.WriteArrayHeader(5);
            // The target storage id comes before the source storage id on the wire. All three ids
            // are strings, so reordering these writes without the matching cases would swap target
            // and source with no read error.
            formatterResolver.GetFormatterWithVerify<global::System.String>().Serialize(ref writer, value.ItemInstanceId, options);
            formatterResolver.GetFormatterWithVerify<global::System.String>().Serialize(ref writer, value.TargetStorageId, options);
            formatterResolver.GetFormatterWithVerify<global::System.String>().Serialize(ref writer, value.SourceStorageId, options);
            formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.RequestId, options);
            // Units is an integer at position 4, read back with ReadInt32.
            writer.Write(value.Units);
        }

        public global::VelteDor.Shared.Protocol.Messages.InventoryMovePacket Deserialize(ref MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            // A packet of length 3 carries the three ids but leaves RequestId and Units at their
            // constructor values.
            var length = reader.ReadArrayHeader();
            var ____result = new global::VelteDor.Shared.Protocol.Messages.InventoryMovePacket();

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        ____result.ItemInstanceId = formatterResolver.GetFormatterWithVerify<global::System.String>().Deserialize(ref reader, options);
                        break;
                    case 1:
                        ____result.TargetStorageId = formatterResolver.GetFormatterWithVerify<global::System.String>().Deserialize(ref reader, options);
                        break;
                    case 2:
                        ____result.SourceStorageId = formatterResolver.GetFormatterWithVerify<global::System.String>().Deserialize(ref reader, options);
                        break;
                    case 3:
                        // The Guid at position 3 goes through the resolver's Guid formatter, the
                        // same formatter Serialize used for it.
                        ____result.RequestId = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                        break;
                    case 4:
                        ____result.Units = reader.ReadInt32();
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }

            reader.Depth--;
            return ____result;
        }
    }

    /// <summary>
    /// Encodes a player's inventory snapshot as an 11-element array. It holds the player id, the
    /// item list, server time in milliseconds, per-storage maps of names, providers, capacities,
    /// used volumes and ship slot ids, the default storage id, and the active ship's slot and cargo
    /// storage.
    /// </summary>
    public sealed class InventoryPacketFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::VelteDor.Shared.Protocol.Messages.InventoryPacket>
    {
        public void Serialize(ref MessagePackWriter writer, global::VelteDor.Shared.Protocol.Messages.InventoryPacket value, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            var formatterResolver = options.Resolver;
            // Each dictionary counts as one element however many storages it holds, so the header
            // stays 11 for any inventory size.
            writer.WriteArrayHeader(11);
            writer.Write(value.PlayerId);
            formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::VelteDor.Shared.Items.ItemInstance>>().Serialize(ref writer, value.Items, options);
            writer.Write(value.ServerTimeMsUtc);
            // All storage maps are keyed by string. The values are strings for names and
            // providers, floats for capacities and used volumes at positions 6 and 7, and 32-bit
            // integers for ship slot ids at position 10.
            formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.Dictionary<global::System.String, global::System.String>>().Serialize(ref writer, value.StorageNames, options);
            formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.Dictionary<global::System.String, global::System.String>>().Serialize(ref writer, value.StorageProviders, options);
            formatterResolver.GetFormatterWithVerify<global::System.String>().Serialize(ref writer, value.DefaultStorageId, options);
            formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.Dictionary<global::System.String, global::System.Single>>().Serialize(ref writer, value.StorageCapacities, options);
            formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.Dictionary<global::System.String, global::System.Single>>().Serialize(ref writer, value.StorageUsedVolumes, options);
            // ActiveShipSlotId is a plain integer at position 8. It sits between the float maps
            // and the cargo storage id string.
            writer.Write(value.ActiveShipSlotId);
            formatterResolver.GetFormatterWithVerify<global::System.String>().Serialize(ref writer, value.ActiveShipCargoStorageId, options);
            formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.Dictionary<global::System.String, global::System.Int32>>().Serialize(ref writer, value.StorageShipSlotIds, options);
        }

        public global::VelteDor.Shared.Protocol.Messages.InventoryPacket Deserialize(ref MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            // An older sender that stops after position 7 yields a packet without active ship data
            // or ship slot map; those members keep their constructor values.
            var length = reader.ReadArrayHeader();
            var ____result = new global::VelteDor.Shared.Protocol.Messages.InventoryPacket();

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        ____result.PlayerId = reader.ReadInt32();
                        break;
                    case 1:
                        ____result.Items = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::VelteDor.Shared.Items.ItemInstance>>().Deserialize(ref reader, options);
                        break;
                    case 2:
                        // ServerTimeMsUtc at position 2 is read with ReadInt64, matching a
                        // millisecond count that can exceed 32 bits.
                        ____result.ServerTimeMsUtc = reader.ReadInt64();
                        break;
                    case 3:
                        ____result.StorageNames = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.Dictionary<global::System.String, global::System.String>>().Deserialize(ref reader, options);
                        break;
                    case 4:
                        ____result.StorageProviders = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.Dictionary<global::System.String, global::System.String>>().Deserialize(ref reader, options);
                        break;
                    case 5:
                        ____result.DefaultStorageId = formatterResolver.GetFormatterWithVerify<global::System.String>().Deserialize(ref reader, options);
                        break;
                    case 6:
                        ____result.StorageCapacities = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.Dictionary<global::System.String, global::System.Single>>().Deserialize(ref reader, options);
                        break;
                    case 7:
                        ____result.StorageUsedVolumes = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.Dictionary<global::System.String, global::System.Single>>().Deserialize(ref reader, options);
                        break;
                    case 8:
                        ____result.ActiveShipSlotId = reader.ReadInt32();
                        break;
                    case 9:
                        ____result.ActiveShipCargoStorageId = formatterResolver.GetFormatterWithVerify<global::System.String>().Deserialize(ref reader, options);
                        break;
                    case 10:
                        ____result.StorageShipSlotIds = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.Dictionary<global::System.String, global::System.Int32>>().Deserialize(ref reader, options);
                        break;
                    // Positions past 10 are skipped whole, so extra trailing data from the sender
                    // doesn't break decoding of the known members.
                    default:
                        reader.Skip();
                        break;
                }
            }

            // Restores the depth raised by DepthStep before the packet is handed back.
            reader.Depth--;
            return ____result;
        }
    }
}
