/*
 * Carries one console command string under MessagePack key 0.
 */
using MessagePack;

namespace VelteDor.Shared.Protocol.Messages
{
    [MessagePackObject]
    public class ConsoleCommandPacket
    {
        [Key(0)] public string Command { get; set; } = string.Empty;
    }
}
