/*
 * Passes the city builder window's open state, Show and Hide straight through to CityManagerUI.
 */
namespace VelteDor.Client.Services.CityBuilder
{
    public static class CityBuilderUI
    {
        public static bool IsOpen { get { return CityManagerUI.IsOpen; } }

        public static void Show()
        {
            CityManagerUI.Show();
        }

        public static void Hide()
        {
            CityManagerUI.Hide();
        }
    }
}
