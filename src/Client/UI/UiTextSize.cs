namespace VelteDor.Client.UI
{
    /// <summary>
    /// Shared font sizes for panels, tabs, dropdowns, and in-world text so typography stays consistent.
    /// </summary>
    public static class UiTextSize
    {
        /// <summary>Helper text, warnings, secondary lines.</summary>
        public const int Small = 11;
        /// <summary>Body / row text.</summary>
        public const int Normal = 13;
        /// <summary>Section headings (Ship Gear, Production, etc.).</summary>
        public const int Title = 16;
        /// <summary>Page titles — reserved for wide windows / large prefabs.</summary>
        public const int Large = 22;
    }
}
