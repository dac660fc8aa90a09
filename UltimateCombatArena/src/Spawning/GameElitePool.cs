/*
 * Builds the arena's elite roster from the game's own elite tier table, which it reads by
 * reflection from CombatDirector. Build keeps only the elite tiers and picks the cheapest one that
 * can be selected right now as the basic tier. It ranks every other tier against that one, then
 * records each usable elite twice: as an EliteDefinition in the returned list and by name in Defs.
 * Defs is static and shared across calls, so it is the lookup from a roster key back to the game's
 * EliteDef.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using RoR2;
using UltimateCombatArena.Core.Waves;
using UltimateCombatArena.Diagnostics;

namespace UltimateCombatArena.Spawning
{
    // Discovers the game's own elite roster at runtime from CombatDirector.eliteTiers, the same
    // list the director uses, instead of shipping a hardcoded copy.
    internal static class GameElitePool
    {
        /// <summary>
        /// Keyed by EliteDef.name with ordinal comparison. Nothing here clears it, so a later Build
        /// call skips any elite that an earlier call already recorded.
        /// </summary>
        public static Dictionary<string, EliteDef> Defs { get; } =
            new Dictionary<string, EliteDef>(StringComparer.Ordinal);

        // The cheapest selectable elite tier is tier 1; every tier costing at least twice as much
        // is tier 2; the tiers in between are skipped. Each elite is added once, by name.
        public static List<EliteDefinition> Build()
        {
            var roster = new List<EliteDefinition>();
            var tiersField = typeof(CombatDirector).GetField("eliteTiers", BindingFlags.Static | BindingFlags.NonPublic);
            // If the field is missing, tiersField is null and the ?. yields null. A missing field
            // and a value of some other type both land in this branch and return the empty roster.
            if (!(tiersField?.GetValue(null) is CombatDirector.EliteTierDef[] tiers))
            {
                Log.Error("CombatDirector.eliteTiers not found; no elites will spawn.");
                return roster;
            }

            // Elite tiers are the ones with a cost multiplier above 1 and at least one elite type.
            // CanSelect only decides which of them is the basic tier.
            var eliteTiers = tiers.Where(t => t != null && t.costMultiplier > 1f
                && t.eliteTypes != null && t.eliteTypes.Length > 0).ToList();
            // This loop only logs. The e => e filter uses Unity's object truthiness to leave null
            // or destroyed elite entries out of the names.
            foreach (var tier in eliteTiers)
                Log.Debug($"Elite tier x{tier.costMultiplier}: selectable now {SafeCanSelect(tier)}, " +
                          $"types {string.Join(", ", tier.eliteTypes.Where(e => e).Select(e => e.name))}");

            var basic = eliteTiers.Where(SafeCanSelect).OrderBy(t => t.costMultiplier).FirstOrDefault();
            if (basic == null)
            {
                Log.Error("No selectable elite tier found; no elites will spawn.");
                return roster;
            }

            foreach (var tier in eliteTiers.OrderBy(t => t.costMultiplier))
            {
                bool isBasic = ReferenceEquals(tier, basic);
                // Worked example: if the basic tier costs x3, a x6 or x18 tier gets rank 2 and a
                // x4.5 tier gets rank 0 and is skipped. A tier cheaper than the basic tier can
                // never reach twice its cost, so it is always skipped too.
                int tierRank = isBasic ? 1 : (tier.costMultiplier >= basic.costMultiplier * 2f ? 2 : 0);
                if (tierRank == 0)
                    continue;
                // Tiers are walked cheapest first, so an elite listed in several qualifying tiers
                // keeps the rank of the cheapest one. The ContainsKey check drops its later
                // appearances.
                foreach (var def in tier.eliteTypes)
                {
                    // The ! tests use Unity's object truthiness, which also rejects destroyed
                    // objects. Elites with no equipment, or not available right now, are left out.
                    if (!def || !def.eliteEquipmentDef || Defs.ContainsKey(def.name) || !SafeAvailable(def))
                        continue;
                    Defs[def.name] = def;
                    roster.Add(new EliteDefinition(def.name, tierRank, tier.costMultiplier)
                    {
                        // True when the elite's equipment requires an expansion.
                        IsDlc = def.eliteEquipmentDef.requiredExpansion != null
                    });
                }
            }
            Log.Info("Elite pool: " + string.Join(", ",
                roster.Select(e => $"{e.Key}(T{e.Tier} x{e.CostMultiplier:0.#})")));
            return roster;
        }

        // CanSelect/IsAvailable may throw on a bad entry; guard so it can't break the build.
        private static bool SafeCanSelect(CombatDirector.EliteTierDef tier)
        {
            // Any exception counts as not selectable, which takes the tier out of the choice of
            // basic tier.
            try { return tier.CanSelect(SpawnCard.EliteRules.Default); } catch (Exception) { return false; }
        }

        private static bool SafeAvailable(EliteDef def)
        {
            try { return def.IsAvailable(); } catch (Exception) { return false; }
        }
    }
}
