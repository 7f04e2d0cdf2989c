/*
 * Defines byte-sized codes for reliable event kinds and for game-master actions on user accounts.
 */
namespace VelteDor.Shared.Protocol.Messages
{
    public enum ReliableEventType : byte
    {
        Death = 1,
        Respawn = 2,
        PortalJump = 3,
        InventoryDelta = 4
    }

    public enum GmUserActionType : byte
    {
        Kick = 0,
        Ban = 1,
        DeleteAccount = 2,
        SetAccountLevel = 3
    }
}
