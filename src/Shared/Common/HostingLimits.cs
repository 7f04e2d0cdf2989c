namespace VelteDor.Shared.Common
{
    /// <summary>
    /// Server hosting capacity (players + staff).
    /// </summary>
    public static class HostingLimits
    {
        /// <summary>Max concurrent non-staff (regular) players per game server instance.</summary>
        public const int FreePlayerLimit = 10;

        /// <summary>Extra connection slots created per staff member (GM/Mod/Dev/Owner) already online.</summary>
        public const int StaffAllowance = 3;
    }
}
