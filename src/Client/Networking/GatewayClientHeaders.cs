/*
 * Header name and value pairs: one names the client kind as desktop, one carries a client key.
 */
namespace VelteDor.Client.Networking
{
    internal static class GatewayClientHeaders
    {
        public const string ClientHeader = "X-BradaZo-Client";
        public const string ClientValue = "desktop";
        public const string ClientKeyHeader = "X-BradaZo-Client-Key";
        public const string ClientKey = "YOUR_CLIENT_KEY";
    }
}
