/*
 * Mutable dungeon settings; defaults turn cage, hittable bars and dynamic lights on, with Effects
 * 100 and Fog 60.
 */
using UltimateCombatArena.Core.Endgame;

namespace UltimateCombatArena.Endgame
{
    internal sealed class DungeonOptions
    {
        public DungeonVariant Variant { get; set; }
        public bool HangingCage { get; set; } = true;
        public bool BarsHittable { get; set; } = true;
        public int Effects { get; set; } = 100;
        public int Fog { get; set; } = 60;
        public bool DynamicLights { get; set; } = true;
    }
}
