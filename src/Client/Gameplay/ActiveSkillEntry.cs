using VelteDor.Shared.Items;

namespace VelteDor.Client.Gameplay
{
    /// <summary>
    /// One active skill. The DNA module slot index is its identity, so two
    /// modules of the same kind are two independent skills. Definition is the
    /// item definition the skill comes from.
    /// </summary>
    public readonly struct ActiveSkillEntry
    {
        /// <summary>
        /// The slot index is the identity, so equal Definitions in different slots are different
        /// skills.
        /// </summary>
        public int DnaModuleIndex { get; }
        public ItemDefinition Definition { get; }

        public ActiveSkillEntry(int dnaModuleIndex, ItemDefinition definition)
        {
            DnaModuleIndex = dnaModuleIndex;
            Definition = definition;
        }
    }
}
