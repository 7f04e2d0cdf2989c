/*
 * Defines the messages for asking to change a player's activity state and answering that request,
 * plus ActionGranted. States travel as a single byte, so at most 256 distinct values fit.
 */
using MessagePack;

namespace VelteDor.Shared.Protocol.Messages
{
    [MessagePackObject]
    public class ActionGranted
    {
        [Key(0)]
        public string ActionType { get; set; } = string.Empty;
        [Key(1)]
        public float Duration { get; set; }
    }

    [MessagePackObject]
    public class ActivityStateRequest
    {
        [Key(0)]
        public int PlayerId { get; set; }
        [Key(1)]
        public byte RequestedState { get; set; }
        [Key(2)]
        public long ClientTimeMsUtc { get; set; }
    }

    [MessagePackObject]
    public class ActivityStateApproval
    {
        [Key(0)]
        public int PlayerId { get; set; }
        [Key(1)]
        public byte ApprovedState { get; set; }
        [Key(2)]
        public long ServerTimeMsUtc { get; set; }

        [Key(3)]
        public bool Approved { get; set; }

        /// <summary>
        /// Unlike the other strings in this file, Reason has no initializer and is null on a new
        /// instance.
        /// </summary>
        [Key(4)]
        public string Reason { get; set; }
    }
}
