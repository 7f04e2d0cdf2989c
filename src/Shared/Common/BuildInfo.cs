/*
 * Game display name and network protocol version number.
 */
namespace VelteDor.Shared.Common
{
    public static class BuildInfo
    {
        public const string GameName = "0G Nova Adventure";
        public const int ProtocolVersion = 1;
    }
}
