/*
 * Defines trade messages tied to a service provider. They cover a request for nearby players and
 * the player entries it lists, and an invite request with a Guid RequestId. They also cover an
 * invite notice naming the sender and carrying an InviteId, a reply that accepts or declines by
 * that InviteId, a denial notice, and offer item entries.
 */
using MessagePack;

namespace VelteDor.Shared.Protocol.Messages
{
    [MessagePackObject]
    public class TradeNearbyPlayersRequest
    {
        [Key(0)] public string ServiceProviderId { get; set; } = string.Empty;
    }

    [MessagePackObject]
    public class TradePlayerDto
    {
        [Key(0)] public int PlayerId { get; set; }
        [Key(1)] public string PlayerName { get; set; } = string.Empty;
    }

    [MessagePackObject]
    public class TradeInviteRequest
    {
        [Key(0)] public string ServiceProviderId { get; set; } = string.Empty;
        [Key(1)] public int TargetPlayerId { get; set; }
        /// <summary>
        /// A Guid, separate from the InviteId carried by the notice and the reply.
        /// </summary>
        [Key(2)] public System.Guid RequestId { get; set; }
    }

    [MessagePackObject]
    public class TradeInviteNotify
    {
        /// <summary>
        /// Same Guid type as TradeInviteReply.InviteId, so a reply can name this invite.
        /// </summary>
        [Key(0)] public System.Guid InviteId { get; set; }
        [Key(1)] public int FromPlayerId { get; set; }
        [Key(2)] public string FromPlayerName { get; set; } = string.Empty;
        [Key(3)] public string ServiceProviderId { get; set; } = string.Empty;
    }

    [MessagePackObject]
    public class TradeInviteReply
    {
        [Key(0)] public System.Guid InviteId { get; set; }
        /// <summary>
        /// True accepts the invite and false declines it.
        /// </summary>
        [Key(1)] public bool Accept { get; set; }
    }

    /// <summary>
    /// Server → Inviter: the trade invite was declined. <see cref="Message"/> is the
    /// server's toast text.
    /// </summary>
    [MessagePackObject]
    public class TradeInviteDeniedNotify
    {
        [Key(0)] public string TargetPlayerName { get; set; } = string.Empty;
        [Key(1)] public string Message { get; set; } = string.Empty;
    }

    [MessagePackObject]
    public class TradeOfferItemDto
    {
        [Key(0)] public string StackId { get; set; } = string.Empty;
        [Key(1)] public int DefinitionId { get; set; }
        /// <summary>
        /// An int with no default, so it is 0 until set; MetaTag defaults to empty.
        /// </summary>
        [Key(2)] public int Quantity { get; set; }
        [Key(3)] public string MetaTag { get; set; } = string.Empty;
    }
}
