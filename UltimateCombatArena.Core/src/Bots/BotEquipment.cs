/*
 * Maps equipment names to an EquipmentRole and decides from the current fight state whether that
 * role fires now. Role resolves a name through a fixed table, and ShouldUse then checks the role
 * against target, distance, health and threat.
 */
using System;
using System.Collections.Generic;

namespace UltimateCombatArena.Core.Bots;

/// <summary>
/// Whether a bot uses its equipment. Unknown equipment stays off unless it is safe to
/// trigger at random.
/// </summary>
public static class BotEquipment
{
    /// <summary>
    /// Lookup ignores case, so "bfg" and "BFG" get the same role.
    /// </summary>
    static readonly Dictionary<string, EquipmentRole> Known = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Fruit"] = EquipmentRole.Heal,
        ["PassiveHealing"] = EquipmentRole.Heal,
        ["VendingMachine"] = EquipmentRole.Heal,
        ["GainArmor"] = EquipmentRole.Defensive,
        ["Cleanse"] = EquipmentRole.Defensive,
        ["Jetpack"] = EquipmentRole.Ignore,
        ["Gateway"] = EquipmentRole.Ignore,
        ["Recycle"] = EquipmentRole.Ignore,
        ["Scanner"] = EquipmentRole.Ignore,
        ["BurnNearby"] = EquipmentRole.Ignore,
        ["GoldGat"] = EquipmentRole.Ignore,
        ["QuestVolatileBattery"] = EquipmentRole.Ignore,
        ["LunarPortalOnUse"] = EquipmentRole.Ignore,
        ["MultiShopCard"] = EquipmentRole.Ignore,
        ["Tonic"] = EquipmentRole.Ignore,
        ["FireBallDash"] = EquipmentRole.Ignore,
        ["CrippleWard"] = EquipmentRole.Attack,
        ["BFG"] = EquipmentRole.Attack,
        ["Blackhole"] = EquipmentRole.Attack,
        ["CommandMissile"] = EquipmentRole.Attack,
        ["Lightning"] = EquipmentRole.Attack,
        ["Meteor"] = EquipmentRole.Attack,
        ["Saw"] = EquipmentRole.Attack,
        ["DeathProjectile"] = EquipmentRole.Attack,
        ["LifestealOnHit"] = EquipmentRole.Attack,
        ["TeamWarCry"] = EquipmentRole.Attack,
        ["DroneBackup"] = EquipmentRole.Attack,
        ["Molotov"] = EquipmentRole.Attack,
        ["BossHunter"] = EquipmentRole.Attack,
        ["GummyClone"] = EquipmentRole.Attack
    };

    /// <summary>How a bot handles an equipment; unknown ones are used only when safe to trigger at random.</summary>
    public static EquipmentRole Role(string equipmentName, bool safeToTriggerRandomly)
    {
        // A listed name always wins, so an entry marked Ignore stays off even when the caller says
        // it is safe to trigger.
        return Known.TryGetValue(equipmentName, out EquipmentRole role)
            ? role : safeToTriggerRandomly ? EquipmentRole.Attack : EquipmentRole.Ignore;
    }

    public static bool ShouldUse(EquipmentRole role, bool hasTarget, double distance, bool targetVisible,
                                 double ownHealth, double incomingThreat)
    {
        // Attack needs a visible target within 35 units. Heal fires when ownHealth is below 0.5,
        // and Defensive when ownHealth is below 0.6 or incomingThreat is above 0.6. Ignore and any
        // other role never fire.
        return role switch
        {
            EquipmentRole.Attack => hasTarget && targetVisible && distance <= 35,
            EquipmentRole.Heal => ownHealth < 0.5,
            EquipmentRole.Defensive => ownHealth < 0.6 || incomingThreat > 0.6,
            _ => false
        };
    }
}
