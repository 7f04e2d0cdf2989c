/*
 * Returns a 32-digit lowercase hex id string. It normally comes from a random Guid in N format,
 * or, if that throws, it is built from a counter, the UTC clock and the tick count.
 */
using System;
using System.Globalization;

namespace VelteDor.Client.Networking
{
    public static class ClientGuid
    {
        private static uint _serial;

        public static string NewGuidString()
        {
            try
            {
                System.Guid g = System.Guid.NewGuid();
                return g.ToString("N", CultureInfo.InvariantCulture);
            }
            catch
            {
                return NewGuidStringFallback();
            }
        }

        private static string NewGuidStringFallback()
        {
            uint s = ++_serial;
            ulong ticks = (ulong)DateTime.UtcNow.Ticks;
            uint env = (uint)Environment.TickCount ^ s;
            // Eight, sixteen and eight hex digits make 32 characters, the same length as the N
            // format.
            return s.ToString("x8", CultureInfo.InvariantCulture) +
                ticks.ToString("x16", CultureInfo.InvariantCulture) +
                env.ToString("x8", CultureInfo.InvariantCulture);
        }
    }
}
