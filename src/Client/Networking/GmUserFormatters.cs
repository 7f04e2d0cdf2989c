/*
 * Encodes the GM user search and user action messages. A search response holds a list of result
 * rows written by GmUserSearchResultsCodec, which runs GmUserSearchResultDtoFormatter over each
 * row, while action requests and responses are flat arrays. Account ids, in both result rows and
 * action requests, are written and read through GmControlGuidCodec, so their wire form is defined
 * there. As elsewhere, each Deserialize reads fields in the order Serialize wrote them and ignores
 * the array header count.
 */
using System.Collections.Generic;
using MessagePack;
using MessagePack.Formatters;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Client.Networking
{
    internal static class GmUserSearchResultsCodec
    {
        public static void Write(ref MessagePackWriter w, List<GmUserSearchResultDto>? list, MessagePackSerializerOptions o)
        {
            // A null results list is sent as nil, and Read turns nil into an empty list, so a
            // response decoded here never has null Results.
            if (list == null)
            {
                w.WriteNil();
                return;
            }

            w.WriteArrayHeader(list.Count);
            foreach (var item in list)
                GmUserSearchResultDtoFormatter.Instance.Serialize(ref w, item, o);
        }

        public static List<GmUserSearchResultDto> Read(ref MessagePackReader r, MessagePackSerializerOptions o)
        {
            if (r.TryReadNil()) return new List<GmUserSearchResultDto>();
            var n = r.ReadArrayHeader();
            // The header count sizes the list up front and bounds the loop, one result row per
            // array element.
            var list = new List<GmUserSearchResultDto>(n);
            for (var i = 0; i < n; i++)
                list.Add(GmUserSearchResultDtoFormatter.Instance.Deserialize(ref r, o));
            return list;
        }
    }

    internal sealed class GmUserSearchResultDtoFormatter : IMessagePackFormatter<GmUserSearchResultDto>
    {
        public static readonly GmUserSearchResultDtoFormatter Instance = new GmUserSearchResultDtoFormatter();

        public void Serialize(ref MessagePackWriter w, GmUserSearchResultDto v, MessagePackSerializerOptions o)
        {
            // Seven elements: account id, username, display name, role, status, online flag, and
            // role expiry in Unix milliseconds as Int64.
            w.WriteArrayHeader(7);
            GmControlGuidCodec.Write(ref w, v.AccountId, o);
            // Null names are sent as empty strings, so decoded rows hold "" instead of null.
            w.Write(v.Username ?? string.Empty);
            w.Write(v.DisplayName ?? string.Empty);
            // Role and Status travel as Int32 values, with no conversion to an enum on either
            // side.
            w.Write(v.Role);
            w.Write(v.Status);
            w.Write(v.IsOnline);
            w.Write(v.RoleExpiresAtUnixMs);
        }

        public GmUserSearchResultDto Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
        {
            r.ReadArrayHeader();
            return new GmUserSearchResultDto
            {
                AccountId = GmControlGuidCodec.Read(ref r, o),
                Username = r.ReadString(),
                DisplayName = r.ReadString(),
                Role = r.ReadInt32(),
                Status = r.ReadInt32(),
                IsOnline = r.ReadBoolean(),
                RoleExpiresAtUnixMs = r.ReadInt64()
            };
        }
    }

    internal sealed class GmUserSearchRequestFormatter : IMessagePackFormatter<GmUserSearchRequest>
    {
        public static readonly GmUserSearchRequestFormatter Instance = new GmUserSearchRequestFormatter();

        public void Serialize(ref MessagePackWriter w, GmUserSearchRequest v, MessagePackSerializerOptions o)
        {
            w.WriteArrayHeader(1);
            // The query is the request's only field. A null query is sent as an empty string.
            w.Write(v.Query ?? string.Empty);
        }

        public GmUserSearchRequest Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
        {
            r.ReadArrayHeader();
            return new GmUserSearchRequest { Query = r.ReadString() };
        }
    }

    internal sealed class GmUserSearchResponseFormatter : IMessagePackFormatter<GmUserSearchResponse>
    {
        public static readonly GmUserSearchResponseFormatter Instance = new GmUserSearchResponseFormatter();

        public void Serialize(ref MessagePackWriter w, GmUserSearchResponse v, MessagePackSerializerOptions o)
        {
            w.WriteArrayHeader(3);
            GmUserSearchResultsCodec.Write(ref w, v.Results, o);
            w.Write(v.Error ?? string.Empty);
            w.Write(v.Denied);
        }

        public GmUserSearchResponse Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
        {
            r.ReadArrayHeader();
            return new GmUserSearchResponse
            {
                Results = GmUserSearchResultsCodec.Read(ref r, o),
                Error = r.ReadString(),
                Denied = r.ReadBoolean()
            };
        }
    }

    internal sealed class GmUserActionRequestFormatter : IMessagePackFormatter<GmUserActionRequest>
    {
        public static readonly GmUserActionRequestFormatter Instance = new GmUserActionRequestFormatter();

        public void Serialize(ref MessagePackWriter w, GmUserActionRequest v, MessagePackSerializerOptions o)
        {
            w.WriteArrayHeader(5);
            GmControlGuidCodec.Write(ref w, v.TargetAccountId, o);
            // The action enum is narrowed to a byte on write and cast back from ReadByte, so its
            // values must stay within 0 to 255.
            w.Write((byte)v.Action);
            w.Write(v.Reason ?? string.Empty);
            // TargetRole and DurationDays are written for every action type, as Int32 values.
            w.Write(v.TargetRole);
            w.Write(v.DurationDays);
        }

        public GmUserActionRequest Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
        {
            r.ReadArrayHeader();
            return new GmUserActionRequest
            {
                TargetAccountId = GmControlGuidCodec.Read(ref r, o),
                Action = (GmUserActionType)r.ReadByte(),
                Reason = r.ReadString(),
                TargetRole = r.ReadInt32(),
                DurationDays = r.ReadInt32()
            };
        }
    }

    internal sealed class GmUserActionResponseFormatter : IMessagePackFormatter<GmUserActionResponse>
    {
        public static readonly GmUserActionResponseFormatter Instance = new GmUserActionResponseFormatter();

        public void Serialize(ref MessagePackWriter w, GmUserActionResponse v, MessagePackSerializerOptions o)
        {
            // Message is the fourth element, after Denied: it follows the usual success, error and
            // denied fields and must be read last.
            w.WriteArrayHeader(4);
            w.Write(v.Success);
            w.Write(v.Error ?? string.Empty);
            w.Write(v.Denied);
            w.Write(v.Message ?? string.Empty);
        }

        public GmUserActionResponse Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
        {
            r.ReadArrayHeader();
            return new GmUserActionResponse
            {
                Success = r.ReadBoolean(),
                Error = r.ReadString(),
                Denied = r.ReadBoolean(),
                Message = r.ReadString()
            };
        }
    }
}
