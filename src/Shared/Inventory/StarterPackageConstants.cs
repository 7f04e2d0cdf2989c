/*
 * Item definition ids and amounts for the starter grant: 100 credits and 1,000 Ruby Focus Core
 * units.
 */
namespace VelteDor.Shared.Inventory
{
    /// <summary>Canonical starter grant definition ids.</summary>
    public static class StarterPackageConstants
    {
        public const int CreditDefinitionId = 1;
        public const int StarterCredits = 100;
        public const int RubyFocusCoreDefinitionId = 3;
        public const string RubyFocusCoreName = "Ruby Focus Core";
        public const int StarterRubyFocusCoreUnits = 1_000;
    }
}
