/*
 * Holds plain, immutable spawning data: SpawnedMonster ties a live CharacterMaster to its arena,
 * wave and planned WaveSpawn, and SpawnRecord holds one planned spawn as a value with a compact
 * text form.
 */
using RoR2;
using UltimateCombatArena.Core.Players;
using UltimateCombatArena.Core.Waves;

namespace UltimateCombatArena.Spawning
{
    /// <summary>
    /// Nothing is checked in the constructor; the fields hold exactly what the caller passed.
    /// </summary>
    internal sealed class SpawnedMonster
    {
        public SpawnedMonster(ArenaId arena, int wave, WaveSpawn spawn, CharacterMaster master)
        {
            Arena = arena;
            Wave = wave;
            Spawn = spawn;
            Master = master;
        }

        public ArenaId Arena { get; }
        public int Wave { get; }
        public WaveSpawn Spawn { get; }
        public CharacterMaster Master { get; }
    }

    /// <summary>One planned spawn: what is supposed to spawn, where in the wave's list, at what level and gold.</summary>
    internal readonly struct SpawnRecord
    {
        public SpawnRecord(int wave, int order, string monster, string? elite, int level, int gold)
        {
            Wave = wave;
            Order = order;
            Monster = monster;
            Elite = elite;
            Level = level;
            Gold = gold;
        }

        public int Wave { get; }
        public int Order { get; }
        public string Monster { get; }
        public string? Elite { get; }
        public int Level { get; }
        public int Gold { get; }

        public override string ToString()
        {
            // Example: wave 3, order 2, elite "Fire", monster "Beetle", level 5, gold 40 gives
            // "w3#2:Fire Beetle:L5:40g"; with a null elite the result is "w3#2:Beetle:L5:40g".
            return $"w{Wave}#{Order}:{(Elite != null ? Elite + " " : string.Empty)}{Monster}:L{Level}:{Gold}g";
        }
    }
}
