using MessagePack;

namespace VelteDor.Shared.Protocol.Messages
{
    /// <summary>
    /// This is the first message from the client. Its ProtocolVersion pairs with the one returned
    /// in ConnectAccept.
    /// </summary>
    [MessagePackObject]
    public class ConnectHello
    {
        [Key(0)] public int ProtocolVersion { get; set; }
        [Key(1)] public string ClientId { get; set; } = string.Empty;
        [Key(2)] public string PlayerName { get; set; } = string.Empty;
        /// <summary>
        /// The requested sector defaults to 1 when the client gives none.
        /// </summary>
        [Key(3)] public int RequestedSectorId { get; set; } = 1;
        [Key(4)] public long ClientTimeMsUtc { get; set; }
        // Phase 12c: bearer token minted by the launcher that verifies the user.
        // Servers that require auth reject connections without a valid token.
        [Key(5)] public string AccessToken { get; set; }
        /// <summary>True if the player is in the 0D-MD tutorial. Server skips
        /// cave/graveyard/stray-CC overrides — tutorial uses the normal stock
        /// ship and scripted world, not the prebuilt home-sector setup.</summary>
        [Key(6)] public bool TutorialInProgress { get; set; }
    }
}
