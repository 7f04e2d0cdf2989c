/*
 * Declares the shared protocol enumerations for account roles, ship action kinds and the error
 * codes a ship action can report.
 */
namespace VelteDor.Shared.Protocol
{
    public enum UserRole
    {
        User1 = 0,
        User2 = 1,
        User3 = 2,
        User4 = 3,
        User5 = 4,
        /// <summary>
        /// Staff roles start at 10, leaving 5 through 9 unassigned between the User tiers and
        /// staff.
        /// </summary>
        Moderator = 10,
        GameMaster = 11,
        Admin = 12,
        Developer = 13
    }

    /// <summary>
    /// Backed by byte, so each action kind fits in one byte; numbering starts at 1, so zero names
    /// no action.
    /// </summary>
    public enum ShipActionType : byte
    {
        PrimaryFire = 1,
        SecondaryFire = 2,
        UseSkill = 3,
        ScanPulse = 4,
        WeaponFire = 5,
        Harvest = 6,
        /// <summary>Tutorial only: server spawns a harvestable asteroid at target position.</summary>
        TutorialAsteroidSpawn = 7
    }

    public enum ShipActionError : byte
    {
        /// <summary>
        /// Zero is the enum default, so an unset value reads as None.
        /// </summary>
        None = 0,
        NotReady = 1,
        InsufficientEnergy = 2,
        Cooldown = 3,
        InvalidAction = 4,
        UnknownModule = 5,
        NoTarget = 6,
        OutOfRange = 7,
        NotAligned = 8,
        TargetInvalid = 9,
        InSafeZone = 10,
        NoAmmo = 11,
        Overheated = 12,
        CargoFull = 13,
        Reloading = 14
    }
}
