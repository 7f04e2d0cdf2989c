namespace VelteDor.Shared.Items
{
    /// <summary>
    /// The fire sound (a clip title under Resources/Sounds) a weapon subtype plays when its ammunition has none.
    /// </summary>
    public static class ItemSubtypeFireSounds
    {
        public static bool TryGetDefaultFireSound(ItemSubtype subtype, out string soundTitle)
        {
            switch (subtype)
            {
                case ItemSubtype.DirectionalWeapon:
                    soundTitle = "laser_shot";
                    return true;
                default:
                    soundTitle = null;
                    return false;
            }
        }
    }
}
