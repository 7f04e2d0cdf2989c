using System;

namespace VelteDor.Client.UI
{
    /// <summary>
    /// One floating toolbox icon: its module, the joined ship slot indices it stands for, and its
    /// position normalized to the 0..1 range of the float layer.
    /// </summary>
    [Serializable]
    public class ToolboxModuleLayoutEntry
    {
        public string moduleName = string.Empty;
        public string slotKeys = string.Empty;
        public bool isFloating;
        public float posX;
        public float posY;
    }
}
