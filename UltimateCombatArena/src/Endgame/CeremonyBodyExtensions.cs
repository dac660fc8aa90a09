/*
 * Reports whether a body exists and DungeonWorld.Contains accepts its core position.
 */
using RoR2;
using UnityEngine;

namespace UltimateCombatArena.Endgame
{
    internal static class CeremonyBodyExtensions
    {
        public static bool IsInDungeon(this CharacterBody body) =>
            body && DungeonWorld.Contains(body.corePosition);
    }
}
