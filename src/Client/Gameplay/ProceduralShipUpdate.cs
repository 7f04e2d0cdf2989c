/*
 * Defines weapon engagement states and the string tag constants for players, targets, NPCs and
 * harvestable objects in combat.
 */
using UnityEngine;
using VelteDor.Shared.Gameplay;
using VelteDor.Shared.Items;
using VelteDor.Shared.Protocol;

namespace VelteDor.Client.Gameplay
{
    public enum WeaponEngagementState
    {
        Idle,
        Armed,
        Firing,
        Interrupted
    }

    public static class CombatEntityTags
    {
        public const string Player = "Player";
        public const string Target = "Target";
        public const string Npc = "NPC";
        public const string Harvestable = "Harvestable";
    }
}
