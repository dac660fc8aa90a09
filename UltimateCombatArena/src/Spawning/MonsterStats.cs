/*
 * Applies a WaveSpawn's level and stat multipliers to a freshly summoned master as permanent
 * items, and equips an elite's equipment when the elite has one. ArenaWaveRunner.Spawn calls it
 * right after summoning. The body's gold and experience rewards are zeroed both now and on every
 * later body start.
 */
using RoR2;
using UltimateCombatArena.Core.Waves;
using UnityEngine;

namespace UltimateCombatArena.Spawning
{
    /// <summary>
    /// Gives a just-summoned monster the stats planned for it as inventory
    /// items; an elite's own boost is multiplied into the plan's multipliers.
    /// </summary>
    internal static class MonsterStats
    {
        public static void Apply(CharacterMaster master, WaveSpawn spawn, EliteDef elite)
        {
            Inventory inventory = master.inventory;

            // Adds one LevelBonus per level above 1, so level 5 gives 4 items.
            if (spawn.Level > 1)
                inventory.GiveItemPermanent(RoR2Content.Items.LevelBonus, spawn.Level - 1);

            float healthBoost = (elite ? elite.healthBoostCoefficient : 1f) * (float)spawn.HealthMultiplier;
            float damageBoost = (elite ? elite.damageBoostCoefficient : 1f) * (float)spawn.DamageMultiplier;
            // Each item stands for a tenth of the boost above 1. Example: elite coefficient 4
            // times plan multiplier 1.5 gives 6, so 50 BoostHp. A product of 1.04 rounds to 0, and
            // products below 1 give nothing.
            int hpTens = Mathf.RoundToInt((healthBoost - 1f) * 10f);
            int damageTens = Mathf.RoundToInt((damageBoost - 1f) * 10f);

            if (hpTens > 0) inventory.GiveItemPermanent(RoR2Content.Items.BoostHp, hpTens);
            if (damageTens > 0) inventory.GiveItemPermanent(RoR2Content.Items.BoostDamage, damageTens);

            if (elite && elite.eliteEquipmentDef)
            {
                EquipmentLocation location = inventory.activeEquipmentLocation;
                inventory.SetEquipmentIndex(elite.eliteEquipmentDef.equipmentIndex, ref location);
            }

            // Vanilla gold and experience rewards are zeroed on the body.
            ZeroVanillaRewards(master.GetBody());
            // The direct call covers a body that already exists, and the subscription covers
            // bodies started later.
            master.onBodyStart += ZeroVanillaRewards;
        }

        private static void ZeroVanillaRewards(CharacterBody body)
        {
            if (body == null || !body) return;

            DeathRewards rewards = body.GetComponent<DeathRewards>();
            if (rewards)
            {
                rewards.goldReward = 0u;
                rewards.expReward = 0u;
            }
        }
    }
}
