/*
 * Loads a fixed list of base-game spawn cards and registers each by asset name in Cards, where
 * ArenaWaveRunner.Spawn looks them up. Each card becomes a MonsterDefinition with its cost, size,
 * flying flag, champion flag, elite eligibility and earliest round. Build must run before
 * spawning, since spawns whose key is absent from Cards are skipped. Cards is never cleared, so a
 * repeated Build overwrites entries with the same names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UltimateCombatArena.Content;
using UltimateCombatArena.Core.Waves;
using UltimateCombatArena.Diagnostics;
using RoR2;
using RoR2.Navigation;

namespace UltimateCombatArena.Spawning
{
    /// <summary>
    /// Base-game monsters loaded from their spawn cards; costs are the cards'
    /// own director credit costs.
    /// </summary>
    internal static class GameMonsterPool
    {
        private static readonly string[] Regular =
        {
            "RoR2/Base/Characters/BeetleGroup/Beetle/cscBeetle.asset",
            "RoR2/Base/Characters/Lemurian/cscLemurian.asset",
            "RoR2/Base/Characters/Wisp/cscLesserWisp.asset",
            "RoR2/Base/Characters/Jellyfish/cscJellyfish.asset",
            "RoR2/Base/Characters/Imp/cscImp.asset",
            "RoR2/Base/Characters/Golem/cscGolem.asset",
            "RoR2/Base/Characters/BeetleGroup/BeetleGuard/cscBeetleGuard.asset",
            "RoR2/Base/Characters/GreaterWisp/cscGreaterWisp.asset",
            "RoR2/Base/Characters/LemurianBruiser/cscLemurianBruiser.asset",
            "RoR2/Base/Characters/Bison/cscBison.asset",
            "RoR2/Base/Characters/Bell/cscBell.asset",
            "RoR2/Base/Characters/Vulture/cscVulture.asset",
            "RoR2/Base/Characters/ClayBruiser/cscClayBruiser.asset",
            "RoR2/Base/Characters/MiniMushroom/cscMiniMushroom.asset",
            "RoR2/Base/Characters/RoboBallBoss/RoboBallMini/cscRoboBallMini.asset"
        };

        private static readonly string[] Champions =
        {
            "RoR2/Base/Characters/BeetleGroup/BeetleQueen/cscBeetleQueen.asset",
            "RoR2/Base/Characters/Titan/Titan/cscTitanGolemPlains.asset",
            "RoR2/Base/Characters/Vagrant/cscVagrant.asset",
            "RoR2/Base/Characters/ImpBoss/cscImpBoss.asset",
            "RoR2/Base/Characters/ClayBoss/cscClayBoss.asset",
            "RoR2/Base/Characters/RoboBallBoss/cscRoboBallBoss.asset"
        };

        // Keyed by asset name so the planner's keys and these cards line up.
        public static Dictionary<string, SpawnCard> Cards { get; } = new Dictionary<string, SpawnCard>(StringComparer.Ordinal);

        public static List<MonsterDefinition> Build()
        {
            List<MonsterDefinition> pool = new List<MonsterDefinition>();
            // Regular paths are paired with false and champion paths with true.
            foreach ((string path, bool champion) in Regular.Select(p => (p, false)).Concat(Champions.Select(p => (p, true))))
            {
                SpawnCard card = GameAssets.Load<SpawnCard>(path);
                // Missing or destroyed cards, and cards without a prefab, are skipped with a
                // warning and never reach Cards.
                if (card == null || !card || !card.prefab)
                {
                    Log.Warning("Monster spawn card missing, skipped: " + path);
                    continue;
                }

                Cards[card.name] = card;

                bool noElites = card is CharacterSpawnCard character && character.noElites;
                // Champions and cards with a BeetleQueen hull are Huge, cards with a Golem hull
                // are Large, and all others are Small.
                MonsterSize size = champion || card.hullSize == HullClassification.BeetleQueen ? MonsterSize.Huge
                    : card.hullSize == HullClassification.Golem ? MonsterSize.Large
                    : MonsterSize.Small;
                // A card cost of 0 or less is raised to 1.
                int cost = Math.Max(1, card.directorCreditCost);

                pool.Add(new MonsterDefinition(card.name, cost, size, card.nodeGraphType == MapNodeGroup.GraphType.Air, champion)
                {
                    CanBeElite = !noElites,
                    MinRound = champion ? 1 : cost <= 30 ? 1 : cost <= 80 ? 2 : 3
                });
            }

            // Lists each monster key with its cost, a no-elites mark where it applies, and its
            // first round.
            Log.Info($"Monster pool: {pool.Count(m => !m.IsChampion)} regular, {pool.Count(m => m.IsChampion)} bosses: " +
                     string.Join(", ", pool.Select(m => $"{m.Key}({m.BaseCost}{(m.CanBeElite ? "" : ", no elites")}, round {m.MinRound}+)")));
            return pool;
        }
    }
}
