/*
 * Actions a player can bind to keys: menus and panels, ship thrust and rotation, ten action bar
 * slots, and inspect zoom.
 */
namespace VelteDor.Client.UI
{
    public enum GameKeybindAction
    {
        OpenMenu,
        LocationBook,
        InspectMode,
        OpenInventory,
        ToggleRadar,
        ToggleHideGui,
        OpenLootBox,
        DisengageAutopilot,
        DebugConsole,
        GameMasterPanel,
        ThrustIncrease,
        ThrustDecrease,
        RollLeft,
        RollRight,
        PitchUp,
        PitchDown,
        YawLeft,
        YawRight,
        /// <summary>
        /// Slots 1 to 10 are consecutive, so slot n is ActionBarSlot1 plus n minus 1.
        /// </summary>
        ActionBarSlot1,
        ActionBarSlot2,
        ActionBarSlot3,
        ActionBarSlot4,
        ActionBarSlot5,
        ActionBarSlot6,
        ActionBarSlot7,
        ActionBarSlot8,
        ActionBarSlot9,
        ActionBarSlot10,
        InspectZoomIn,
        InspectZoomOut,
        CreativePanel,
        DeveloperToolsPanel
    }
}
