/*
 * Defines the feedback messages as MessagePack keyed arrays: submitting a topic and message, then
 * listing, opening, marking read and counting unread items. The list carries FeedbackSummaryDto
 * rows, and the detail response adds the message body, the log file name, the reporting server and
 * the client version. Every response except the submit response has a Denied flag beside its Error
 * string.
 */
using System.Collections.Generic;
using MessagePack;

namespace VelteDor.Shared.Protocol.Messages
{
    [MessagePackObject]
    public class FeedbackSummaryDto
    {
        [Key(0)] public int FeedbackId { get; set; }
        [Key(1)] public string Topic { get; set; } = string.Empty;
        [Key(2)] public string Username { get; set; } = string.Empty;
        /// <summary>
        /// Milliseconds since the Unix epoch, not seconds.
        /// </summary>
        [Key(3)] public long CreatedAtUnixMs { get; set; }
        [Key(4)] public bool IsRead { get; set; }
        /// <summary>
        /// Only a flag here; the detail response carries the actual LogFileName.
        /// </summary>
        [Key(5)] public bool HasLog { get; set; }
    }

    [MessagePackObject]
    public class FeedbackSubmitRequest
    {
        [Key(0)] public string Topic { get; set; } = string.Empty;
        [Key(1)] public string Message { get; set; } = string.Empty;
    }

    [MessagePackObject]
    public class FeedbackSubmitResponse
    {
        [Key(0)] public bool Success { get; set; }
        [Key(1)] public string Error { get; set; } = string.Empty;
    }

    /// <summary>
    /// Has no members: the message type alone asks for the list, so it serializes as an empty
    /// array.
    /// </summary>
    [MessagePackObject]
    public class FeedbackListRequest
    {
    }

    [MessagePackObject]
    public class FeedbackListResponse
    {
        [Key(0)] public List<FeedbackSummaryDto> Items { get; set; } = new List<FeedbackSummaryDto>();
        /// <summary>
        /// Denied is kept apart from Error, so a reader can tell a refused request from a failed
        /// one.
        /// </summary>
        [Key(1)] public bool Denied { get; set; }
        [Key(2)] public string Error { get; set; } = string.Empty;
    }

    [MessagePackObject]
    public class FeedbackDetailRequest
    {
        [Key(0)] public int FeedbackId { get; set; }
    }

    [MessagePackObject]
    public class FeedbackDetailResponse
    {
        [Key(0)] public int FeedbackId { get; set; }
        [Key(1)] public string Topic { get; set; } = string.Empty;
        [Key(2)] public string Username { get; set; } = string.Empty;
        [Key(3)] public string Message { get; set; } = string.Empty;
        [Key(4)] public long CreatedAtUnixMs { get; set; }
        [Key(5)] public bool IsRead { get; set; }
        [Key(6)] public bool Denied { get; set; }
        [Key(7)] public string Error { get; set; } = string.Empty;
        [Key(8)] public string LogFileName { get; set; } = string.Empty;
        [Key(9)] public string ReportedFromServer { get; set; } = string.Empty;
        [Key(10)] public string ClientVersion { get; set; } = string.Empty;
    }

    [MessagePackObject]
    public class FeedbackMarkReadRequest
    {
        [Key(0)] public int FeedbackId { get; set; }
        /// <summary>
        /// One request can set an item to read or back to unread.
        /// </summary>
        [Key(1)] public bool IsRead { get; set; }
    }

    [MessagePackObject]
    public class FeedbackMarkReadResponse
    {
        [Key(0)] public bool Success { get; set; }
        /// <summary>
        /// Returns the unread count after the change, so a caller can update its count without
        /// sending FeedbackUnreadCountRequest.
        /// </summary>
        [Key(1)] public int UnreadCount { get; set; }
        [Key(2)] public bool Denied { get; set; }
        [Key(3)] public string Error { get; set; } = string.Empty;
    }

    [MessagePackObject]
    public class FeedbackUnreadCountRequest
    {
    }

    [MessagePackObject]
    public class FeedbackUnreadCountResponse
    {
        [Key(0)] public int UnreadCount { get; set; }
        [Key(1)] public bool Denied { get; set; }
        [Key(2)] public string Error { get; set; } = string.Empty;
    }
}
