/*
 * Defines the design-sharing messages as MessagePack keyed arrays: submitting a DNA design to a
 * shared feed, paging that feed, managing a player's own designs (list, save, delete), voting on
 * feed posts, and saving feed posts to a list fetched later. Feed posts travel as DesignFeedEntry
 * and owned designs as PlayerDesignRecord. Each request has a matching response that carries
 * results or an Error string, which defaults to empty.
 */
using System.Collections.Generic;
using MessagePack;

namespace VelteDor.Shared.Protocol.Messages
{
    [MessagePackObject]
    public class SubmitDesignRequestPacket
    {
        [Key(0)] public string DnaString     { get; set; } = string.Empty;
        [Key(1)] public string Description   { get; set; } = string.Empty;
        [Key(2)] public string Privacy       { get; set; } = "Public";  // "Public" | "Private"
        [Key(3)] public bool   ForSale       { get; set; }
        [Key(4)] public int    SalePrice     { get; set; }             // 0 if not for sale
    }

    [MessagePackObject]
    public class SubmitDesignResponsePacket
    {
        [Key(0)] public bool   Success       { get; set; }
        [Key(1)] public string Error         { get; set; } = string.Empty;
        /// <summary>
        /// Read DesignId together with Success; when Success is false, Error holds the text.
        /// </summary>
        [Key(2)] public int    DesignId      { get; set; }
    }

    [MessagePackObject]
    public class GetDesignFeedRequestPacket
    {
        /// <summary>
        /// Offset and Limit page the feed in the chosen sort order, so Offset 40 with Limit 20 asks
        /// for the entries after the first 40, up to 20 of them.
        /// </summary>
        [Key(0)] public int Offset           { get; set; }
        [Key(1)] public int Limit            { get; set; } = 20;
        [Key(2)] public int SortMode         { get; set; }  // 0=newest, 1=modules, 2=awards
    }

    /// <summary>One design entry - maps to gdk_design_posts + gdk_players for the author name.</summary>
    [MessagePackObject]
    public class DesignFeedEntry
    {
        [Key(0)] public int    Id            { get; set; }
        [Key(1)] public string AuthorName    { get; set; } = string.Empty; // resolved from player_id
        [Key(2)] public string DesignName    { get; set; } = string.Empty; // from description, first line
        [Key(3)] public string DnaString     { get; set; } = string.Empty;
        [Key(4)] public int    ModuleCount   { get; set; }
        [Key(5)] public int    WeeklyAwards  { get; set; }
    }

    [MessagePackObject]
    public class GetDesignFeedResponsePacket
    {
        [Key(0)] public List<DesignFeedEntry> Entries          { get; set; } = new List<DesignFeedEntry>();
        [Key(1)] public string                Error            { get; set; } = string.Empty;
        /// <summary>
        /// Kept apart from Entries, so a reader matches these ids against DesignFeedEntry.Id to
        /// mark which posts carry a vote.
        /// </summary>
        [Key(2)] public List<int>             VotedPostIds     { get; set; } = new List<int>();
    }

    // ---- My Designs (DNA Manager) ----

    /// <summary>A single player-owned saved design record.</summary>
    [MessagePackObject]
    public class PlayerDesignRecord
    {
        /// <summary>
        /// This is the Id that SavePlayerDesignRequestPacket and DeletePlayerDesignRequestPacket
        /// refer to.
        /// </summary>
        [Key(0)] public int    Id        { get; set; }
        [Key(1)] public string Name      { get; set; } = string.Empty;
        [Key(2)] public string DnaString { get; set; } = string.Empty;
        [Key(3)] public string Comment   { get; set; } = string.Empty;
        [Key(4)] public bool   IsPublic  { get; set; }

    }

    /// <summary>
    /// Has no members: the message type alone is the request, and it serializes as an empty array.
    /// </summary>
    [MessagePackObject]
    public class GetPlayerDesignsRequestPacket { }

    [MessagePackObject]
    public class GetPlayerDesignsResponsePacket
    {
        [Key(0)] public List<PlayerDesignRecord> Designs { get; set; } = new List<PlayerDesignRecord>();
        [Key(1)] public string Error { get; set; } = string.Empty;
    }

    [MessagePackObject]
    public class SavePlayerDesignRequestPacket
    {
        /// <summary>0 = new record; non-zero = update existing.</summary>
        [Key(0)] public int    Id        { get; set; }
        [Key(1)] public string Name      { get; set; } = string.Empty;
        [Key(2)] public string DnaString { get; set; } = string.Empty;
        [Key(3)] public string Comment   { get; set; } = string.Empty;
        [Key(4)] public bool   IsPublic  { get; set; }
    }

    [MessagePackObject]
    public class SavePlayerDesignResponsePacket
    {
        [Key(0)] public bool   Success  { get; set; }
        /// <summary>
        /// Returns the id of the stored record, so a caller that sent Id 0 learns which id to use
        /// for later updates or deletes.
        /// </summary>
        [Key(1)] public int    SavedId  { get; set; }
        [Key(2)] public string Error    { get; set; } = string.Empty;
    }

    [MessagePackObject]
    public class DeletePlayerDesignRequestPacket
    {
        [Key(0)] public int Id { get; set; }
    }

    [MessagePackObject]
    public class DeletePlayerDesignResponsePacket
    {
        [Key(0)] public bool   Success { get; set; }
        [Key(1)] public string Error   { get; set; } = string.Empty;
    }

    [MessagePackObject]
    public class VoteDesignRequestPacket
    {
        [Key(0)] public int PostId    { get; set; }
        /// <summary>
        /// A plain int with no range set by this type; the response reports the resulting score in
        /// NewScore.
        /// </summary>
        [Key(1)] public int VoteValue { get; set; }
    }

    [MessagePackObject]
    public class VoteDesignResponsePacket
    {
        [Key(0)] public bool   Success  { get; set; }
        [Key(1)] public int    NewScore { get; set; }
        [Key(2)] public string Error    { get; set; } = string.Empty;
    }

    [MessagePackObject]
    public class SaveFeedDesignRequestPacket
    {
        /// <summary>
        /// Refers to a feed post (DesignFeedEntry.Id), not to a PlayerDesignRecord.
        /// </summary>
        [Key(0)] public int PostId { get; set; }
    }

    [MessagePackObject]
    public class SaveFeedDesignResponsePacket
    {
        [Key(0)] public bool   Success { get; set; }
        [Key(1)] public string Error   { get; set; } = string.Empty;
    }

    /// <summary>
    /// Saved feed posts come back as DesignFeedEntry rows, not as PlayerDesignRecord, so they keep
    /// their feed ids and author names.
    /// </summary>
    [MessagePackObject]
    public class GetSavedDesignsRequestPacket { }

    [MessagePackObject]
    public class GetSavedDesignsResponsePacket
    {
        [Key(0)] public List<DesignFeedEntry> Entries { get; set; } = new List<DesignFeedEntry>();
        [Key(1)] public string Error { get; set; } = string.Empty;
    }
}
