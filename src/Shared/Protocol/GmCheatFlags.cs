/*
 * Game master cheat bits; each power of two combines independently.
 */
namespace VelteDor.Shared.Protocol
{
    [System.Flags]
    public enum GmCheatFlags
    {
        None = 0,
        UnlimitedAmmunition = 1,
        CreditsExempt = 2,
        Indestructible = 4,
        Saitama = 8
    }
}
