namespace VelteDor.Client.UI.Localization
{
    /// <summary>Convenience static wrapper around <see cref="LocalizationManager"/>.</summary>
    public static class Loc
    {
        /// <summary>Returns the localized string for <paramref name="key"/>.</summary>
        public static string Get(string key)
        {
            return LocalizationManager.Get(key);
        }
    }
}
