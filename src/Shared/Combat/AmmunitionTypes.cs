namespace VelteDor.Shared.Combat
{
    /// <summary>
    /// Canonical ammunition type names shared between server and client.
    /// Must match <c>ItemDefinition.AmmunitionType</c> string values.
    /// </summary>
    public static class AmmunitionTypes
    {
        /// <summary>
        /// Matching is by exact string, so case matters: it is "PEM", not "Pem".
        /// </summary>
        public const string Kinetic = "Kinetic";
        public const string Pem = "PEM";
        public const string Heat = "Heat";
        public const string Radiation = "Radiation";
    }
}
