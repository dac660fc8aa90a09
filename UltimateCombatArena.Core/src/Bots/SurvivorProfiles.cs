/*
 * Holds a case-insensitive table of per-body bot skill profiles, filled once from BuiltIn when the
 * class is first used and extendable at run time through Register. Get returns the stored profile
 * for a body or, when none exists, a newly built Hybrid profile marked generic, which is never
 * stored. GenericRule handles single skills: it turns a slot kind and the skill's hints into a
 * rule when a profile has no entry for that skill. Register and Get lock the table, and each
 * profile is built as a chain of Slot, State and Note calls on a SurvivorProfile.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UltimateCombatArena.Core.Bots
{
    /// <summary>
    /// Built-in knowledge of the survivors' skills: how the bots use them. Further profiles can be added
    /// with Register. A missing body gets a generic profile built from the SkillDef metadata.
    /// </summary>
    public static class SurvivorProfiles
    {
        /// <summary>
        /// Keyed by body name with OrdinalIgnoreCase, so "commandobody" and "CommandoBody" find the
        /// same profile. The same dictionary object is also the lock target for Register and Get.
        /// </summary>
        private static readonly Dictionary<string, SurvivorProfile> Profiles;

        /// <summary>
        /// Runs once before first use. Entries are stored by indexer assignment, not Add, so a
        /// later built-in profile with the same body replaces an earlier one instead of throwing.
        /// </summary>
        static SurvivorProfiles()
        {
            Profiles = new Dictionary<string, SurvivorProfile>(StringComparer.OrdinalIgnoreCase);
            foreach (var profile in BuiltIn())
            {
                Profiles[profile.Body] = profile;
            }
        }

        /// <summary>
        /// ToList copies the keys, so the caller gets a snapshot that later Register calls do not
        /// change.
        /// </summary>
        public static IReadOnlyCollection<string> KnownBodies => Profiles.Keys.ToList();

        /// <summary>
        /// Case-insensitive like every lookup here; true only for built-in or registered bodies,
        /// never for the generic fallback that Get builds.
        /// </summary>
        public static bool Has(string body) => Profiles.ContainsKey(body);

        /// <summary>
        /// Adds a profile or replaces the one stored under the same body name, built-in ones
        /// included, so the last registration wins. A profile whose Body is null makes the
        /// dictionary indexer throw ArgumentNullException.
        /// </summary>
        public static void Register(SurvivorProfile profile)
        {
            if (profile == null) throw new ArgumentNullException(nameof(profile));
            lock (Profiles) Profiles[profile.Body] = profile;
        }

        public static SurvivorProfile Get(string body)
        {
            // Only the lookup runs under the lock; the fallback is built outside it, and every
            // miss builds a new object, so two calls for the same unknown body return different
            // profiles. A null body makes TryGetValue throw ArgumentNullException.
            lock (Profiles)
            {
                if (Profiles.TryGetValue(body, out var known)) return known;
            }

            // Generic combatant for bodies without a profile.
            return new SurvivorProfile(body, CombatStyle.Hybrid, 6d, 20d, fleeHealth: 0.3)
                .Note("no profile: skills are used from their game data (generic behaviour)")
                .MarkGeneric();
        }

        /// <summary>Default rule for a skill the profile has no entry for, from its metadata.</summary>
        public static SkillRule GenericRule(SkillSlotKind slot, SkillHints hints, double preferredMax)
        {
            // Example: preferredMax 25 gives 35; preferredMax 5 gives max(20, 15) = 20, so the
            // upper range is never below 20.
            double upperRange = Math.Max(20d, preferredMax + 10d);
            // A skill counts as self-only when its hints say it is not a combat skill or its
            // Machine is exactly "Body" (ordinal, case-sensitive); only the Utility branch reads
            // this flag.
            bool selfOnly = !hints.IsCombatSkill || string.Equals(hints.Machine, "Body", StringComparison.Ordinal);

            // Primary and Secondary become Damage rules from 0 to the upper range. A self-only
            // Utility becomes Mobility(8, 30) and any other Utility a Damage rule. Special and any
            // other slot value fall through to Burst.
            SkillRule rule = slot switch
            {
                SkillSlotKind.Primary => SkillRule.Damage(0d, upperRange),
                SkillSlotKind.Secondary => SkillRule.Damage(0d, upperRange),
                SkillSlotKind.Utility => selfOnly ? SkillRule.Mobility(8d, 30d) : SkillRule.Damage(0d, upperRange),
                _ => SkillRule.Burst(0d, upperRange),
            };

            // Primaries are held unless they need a separate key press each time; everything else is tapped.
            return !hints.MustKeyPress && slot == SkillSlotKind.Primary ? rule.Hold() : rule.Tap();
        }

        /// <summary>
        /// Yields one profile per known body and is consumed once by the static constructor. Each
        /// entry chains Slot rules keyed by skill slot and State rules keyed by a state name
        /// string, plus Notes; Ignore rules carry a reason text instead of a range.
        /// </summary>
        private static IEnumerable<SurvivorProfile> BuiltIn()
        {
            // CommandoBody: two State rules sit beside the slot rules, and the grenade state is
            // the only rule here with Feet.
            yield return new SurvivorProfile("CommandoBody", CombatStyle.Ranged, 8d, 22d, fleeHealth: 0.3)
                .Slot(SkillSlotKind.Primary, SkillRule.Damage(0d, 35d).Hold())                       // DoubleTap fires while held
                .Slot(SkillSlotKind.Secondary, SkillRule.Damage(0d, 30d).Tap())
                .State("Commando.CommandoWeapon.FireShotgunBlast", SkillRule.Damage(0d, 12d).Tap())  // Phase Round primer
                .Slot(SkillSlotKind.Utility, SkillRule.Escape())
                .Slot(SkillSlotKind.Special, SkillRule.Burst(0d, 25d))
                .State("Commando.CommandoWeapon.ThrowGrenade", SkillRule.Burst(0d, 25d).Feet());

            // HuntressBody: Confirm counts appear on both State rules (1 and 3) and on the Special
            // slot.
            yield return new SurvivorProfile("HuntressBody", CombatStyle.Ranged, 12d, 28d, fleeHealth: 0.35)
                .Slot(SkillSlotKind.Primary, SkillRule.Damage(0d, 45d).Hold())
                .Slot(SkillSlotKind.Secondary, SkillRule.Damage(0d, 35d).Tap())
                .Slot(SkillSlotKind.Utility, SkillRule.Mobility(10d, 30d))
                .State("Huntress.BeginArrowRain", SkillRule.Burst(0d, 30d).Confirm(1).Feet())
                .State("Huntress.BeginArrowSnipe", SkillRule.Burst(10d, 60d).Confirm(3))            // charge phase locks in
                .Slot(SkillSlotKind.Special, SkillRule.Burst(0d, 30d).Confirm(1));                  // first press recalls

            // Bandit2Body: the only profile using WhenTargetBelow, on its Special with 0.5; three
            // State rules cover separate weapon states.
            yield return new SurvivorProfile("Bandit2Body", CombatStyle.Hybrid, 6d, 18d, fleeHealth: 0.3)
                .Slot(SkillSlotKind.Primary, SkillRule.Damage(0d, 20d).Tap())                        // barrel
                .State("Bandit2.Weapon.Bandit2FireRifle", SkillRule.Damage(0d, 45d).Tap())           // Six Shooter sweet spot
                .State("Bandit2.Weapon.SlashBlade", SkillRule.Damage(0d, 5d).Tap())                  // close-range blade pokes
                .State("Bandit2.Weapon.Bandit2FireShiv", SkillRule.Damage(0d, 25d).Tap())            // Resupply Shiv
                .Slot(SkillSlotKind.Secondary, SkillRule.Damage(0d, 5d).Tap())                       // blast punch (cancelled by the shiv)
                .Slot(SkillSlotKind.Utility, SkillRule.Escape())
                .Slot(SkillSlotKind.Special, SkillRule.Burst(0d, 50d).WhenTargetBelow(0.5));         // Over Exert

            // ToolbotBody: the stance swap state gets an Ignore rule, matching the Note; the
            // dual-wield state is a Buff with a single value.
            yield return new SurvivorProfile("ToolbotBody", CombatStyle.Hybrid, 4d, 18d, fleeHealth: 0.25)
                .Slot(SkillSlotKind.Primary, SkillRule.Damage(0d, 30d).Hold())                       // pulse spear / stance buzzsaw
                .State("Toolbot.FireSpear", SkillRule.Damage(0d, 60d).Tap())                         // Retract Spear
                .State("Toolbot.FireBuzzsaw", SkillRule.Damage(0d, 4d).Hold())
                .Slot(SkillSlotKind.Secondary, SkillRule.Damage(5d, 35d).Charge(0.3).Feet())         // Ignite
                .Slot(SkillSlotKind.Utility, SkillRule.Mobility(8d, 25d))                            // dash until first use
                .State("Toolbot.StartToolbotStanceSwap", SkillRule.Ignore("stance swap: the bot keeps its first primary"))
                .State("Toolbot.ToolbotDualWieldStart", SkillRule.Buff(25d))                         // Rebirth
                .Note("MUL-T: the second primary (stance swap) is not used");

            // EngiBody: the only Builder style here; Secondary and Special use Deploy rules, and
            // the missile painter state is ignored.
            yield return new SurvivorProfile("EngiBody", CombatStyle.Builder, 10d, 24d, fleeHealth: 0.3)
                .Slot(SkillSlotKind.Primary, SkillRule.Damage(0d, 30d).Charge(0.9))                  // grenade launcher
                .State("Engi.EngiWeapon.EnterEngiLaserCutter", SkillRule.Damage(0d, 25d).Hold())     // horizon cutter
                .Slot(SkillSlotKind.Secondary, SkillRule.Deploy(20d, 2d).Feet())                     // first turret, then bubble
                .Slot(SkillSlotKind.Utility, SkillRule.Defensive(0.6))
                .State("Engi.EngiMissilePainter.Paint",
                    SkillRule.Ignore("harpoon painting needs a paint-and-release sequence"))
                .Slot(SkillSlotKind.Special, SkillRule.Deploy(40d, 1.5).Confirm(1).Feet())           // mine first, minefield confirmed
                .Note("Engineer: harpoons (alternative utility) are not used");

            // MageBody: two Charge rules (1.2 on Secondary, 0.35 on Utility), and FlyUpState maps
            // to Escape.
            yield return new SurvivorProfile("MageBody", CombatStyle.Ranged, 10d, 25d, fleeHealth: 0.35)
                .Slot(SkillSlotKind.Primary, SkillRule.Damage(0d, 40d).Hold())                       // ice barrage / letters
                .Slot(SkillSlotKind.Secondary, SkillRule.Burst(0d, 35d).Charge(1.2))                 // explosive fireball
                .Slot(SkillSlotKind.Utility, SkillRule.Damage(0d, 20d).Charge(0.35).Feet())          // lightning line
                .State("Mage.Weapon.FireEarthShards", SkillRule.Damage(0d, 25d).Tap())
                .Slot(SkillSlotKind.Special, SkillRule.Burst(0d, 14d).Tap())                         // meteor
                .State("Mage.FlyUpState", SkillRule.Escape());

            // MercBody: Melee with the constructor values 0 and 5, the same as LoaderBody;
            // FocusedAssaultPrep gets its own charged Mobility rule.
            yield return new SurvivorProfile("MercBody", CombatStyle.Melee, 0d, 5d, fleeHealth: 0.2)
                .Slot(SkillSlotKind.Primary, SkillRule.Damage(0d, 6d).Hold())                        // extended slash (canceled by the evis too)
                .Slot(SkillSlotKind.Secondary, SkillRule.Damage(0d, 8d).Tap())                       // hops back
                .Slot(SkillSlotKind.Utility, SkillRule.Mobility(5d, 30d))
                .State("Merc.FocusedAssaultPrep", SkillRule.Mobility(5d, 25d).Charge(0.6))           // Focus Convergence
                .Slot(SkillSlotKind.Special, SkillRule.Burst(0d, 20d))                               // Eviscerate
                .State("Merc.Weapon.ThrowEvisProjectile", SkillRule.Burst(0d, 35d));                 // Guillotine

            // TreebotBody: WhenHealthAbove gates Secondary at 0.5 and Special at 0.35, the figures
            // its Note states.
            yield return new SurvivorProfile("TreebotBody", CombatStyle.Ranged, 10d, 25d, fleeHealth: 0.35)
                .Slot(SkillSlotKind.Primary, SkillRule.Damage(0d, 40d).Hold())                       // syringe stream (costs health)
                .Slot(SkillSlotKind.Secondary, SkillRule.Damage(0d, 45d).Charge(0.5).Feet().WhenHealthAbove(0.5))
                .Slot(SkillSlotKind.Utility, SkillRule.Damage(0d, 20d).Tap())
                .State("Treebot.Proliferation", SkillRule.Damage(0d, 25d).Tap())
                .Slot(SkillSlotKind.Special, SkillRule.Burst(0d, 25d).Tap().WhenHealthAbove(0.35))
                .Note("REX: health-costing skills are used only above 50 % / 35 % health");

            // LoaderBody: Secondary is Mobility with the widest mobility range in the table (10 to
            // 50), while the yank hook state is a Damage rule out to 40.
            yield return new SurvivorProfile("LoaderBody", CombatStyle.Melee, 0d, 5d, fleeHealth: 0.25)
                .Slot(SkillSlotKind.Primary, SkillRule.Damage(0d, 6d).Hold())                        // heavy swing
                .Slot(SkillSlotKind.Secondary, SkillRule.Mobility(10d, 50d))                         // pulverizing sprint (closes much faster than the hook)
                .State("Loader.FireYankHook", SkillRule.Damage(0d, 40d).Tap())                       // grapple
                .Slot(SkillSlotKind.Utility, SkillRule.Burst(0d, 20d).Charge(1d))                    // thunderclap (telegraphed cast against a moving target)
                .State("Loader.ChargeZapFist", SkillRule.Burst(0d, 15d).Charge(0.5))
                .Slot(SkillSlotKind.Special, SkillRule.Damage(0d, 25d).Tap().Feet())                 // overcharge punch (the zap fist is a different skill, primed first)
                .Note("Loader: the grapple is used to close distance, not for swinging");

            // CrocoBody: the Bite and Breath State rules have shorter ranges than the slot rules
            // they sit beside.
            yield return new SurvivorProfile("CrocoBody", CombatStyle.Melee, 0d, 6d, fleeHealth: 0.25)
                .Slot(SkillSlotKind.Primary, SkillRule.Damage(0d, 6d).Hold())
                .Slot(SkillSlotKind.Secondary, SkillRule.Damage(0d, 30d).Tap())
                .State("Croco.Bite", SkillRule.Damage(0d, 5d).Tap())                                 // Savage Bite ends in a bleed
                .Slot(SkillSlotKind.Utility, SkillRule.Mobility(8d, 25d))
                .Slot(SkillSlotKind.Special, SkillRule.Burst(0d, 30d))
                .State("Croco.Breath", SkillRule.Burst(0d, 15d));

            // CaptainBody: Utility is a Burst confirmed three times and Special a Buff confirmed
            // once, both with Feet.
            yield return new SurvivorProfile("CaptainBody", CombatStyle.Hybrid, 6d, 20d, fleeHealth: 0.3)
                .Slot(SkillSlotKind.Primary, SkillRule.Damage(0d, 25d).Charge(0.5))                  // executioner: punishes attacking the locked target
                .Slot(SkillSlotKind.Secondary, SkillRule.Damage(0d, 20d).Tap())
                .Slot(SkillSlotKind.Utility, SkillRule.Burst(0d, 40d).Confirm(3).Feet())             // USP ammo (3-charge projectile)
                .Slot(SkillSlotKind.Special, SkillRule.Buff(30d).Confirm(1).Feet())                  // beacon, then radius after 2 s
                .Note("Captain: supply beacons are limited per stage, the bot places them once");

            // RailgunnerBody: highest constructor values (15 and 45) and the only HoldConfirm, on
            // Secondary with 0.8; both Burst rules reach 120.
            yield return new SurvivorProfile("RailgunnerBody", CombatStyle.Ranged, 15d, 45d, fleeHealth: 0.35)
                .Slot(SkillSlotKind.Primary, SkillRule.Damage(0d, 50d).Hold())
                .Slot(SkillSlotKind.Secondary, SkillRule.Burst(15d, 120d).HoldConfirm(0.8))          // held aim lock
                .Slot(SkillSlotKind.Utility, SkillRule.Escape())
                .Slot(SkillSlotKind.Special, SkillRule.Burst(10d, 120d).Tap());

            // VoidSurvivorBody: Special is a Heal with 0.5, the 50 % the Note names.
            yield return new SurvivorProfile("VoidSurvivorBody", CombatStyle.Hybrid, 5d, 20d, fleeHealth: 0.3)
                .Slot(SkillSlotKind.Primary, SkillRule.Damage(0d, 25d).Hold())                       // corrupt seekers (they return home)
                .Slot(SkillSlotKind.Secondary, SkillRule.Damage(0d, 30d).Charge(0.6))
                .Slot(SkillSlotKind.Utility, SkillRule.Mobility(5d, 40d))
                .Slot(SkillSlotKind.Special, SkillRule.Heal(0.5))                                    // Suppress (corruption never managed)
                .Note("Void Fiend: corruption is not managed on purpose; Suppress is used to heal below 50 %");

            // SeekerBody: Meditate is ignored, as the Note says, and Reprieve maps to Escape.
            yield return new SurvivorProfile("SeekerBody", CombatStyle.Hybrid, 4d, 15d, fleeHealth: 0.3)
                .Slot(SkillSlotKind.Primary, SkillRule.Damage(0d, 20d).Hold())                       // charge cancels
                .Slot(SkillSlotKind.Secondary, SkillRule.Damage(0d, 30d).Charge(0.4).Feet())
                .State("Seeker.SoulSpiral", SkillRule.Damage(0d, 20d).Tap())                         // charge cancels
                .Slot(SkillSlotKind.Utility, SkillRule.Mobility(5d, 30d))
                .State("Seeker.Reprieve", SkillRule.Escape())
                .State("Seeker.Meditate", SkillRule.Ignore("Meditate needs a sequence of direction inputs"))
                .Slot(SkillSlotKind.Special, SkillRule.Burst(0d, 15d).Charge(0.6))                   // Desolate Arrival, gated on 7 T.I.P.
                .Note("Seeker: Meditate is not used");

            // FalseSonBody: Special has the longest charge in the table (1.5) and a minimum range
            // of 10.
            yield return new SurvivorProfile("FalseSonBody", CombatStyle.Melee, 0d, 6d, fleeHealth: 0.25)
                .Slot(SkillSlotKind.Primary, SkillRule.Damage(0d, 6d).Hold())                        // long melee or Mark of Offering
                .Slot(SkillSlotKind.Secondary, SkillRule.Damage(1d, 20d).Tap())                      // Lunar Stake (the delay-on-press feeds the fire grace)
                .State("FalseSon.LunarStake", SkillRule.Damage(0d, 30d).Tap())
                .Slot(SkillSlotKind.Utility, SkillRule.Mobility(5d, 20d))
                .State("FalseSon.MeridiansWillAim", SkillRule.Damage(0d, 20d).Charge(0.4))           // fire on release, holding illuminates the target
                .Slot(SkillSlotKind.Special, SkillRule.Burst(10d, 45d).Charge(1.5))                  // Laser Father primes MeridiansWill beams: grace for the charging
                .State("FalseSon.LaserFatherBurstPrep", SkillRule.Burst(0d, 20d).Tap());

            // ChefBody: Utility is a charged Mobility rule (0.8), and YesChef is a Buff with 15.
            yield return new SurvivorProfile("ChefBody", CombatStyle.Hybrid, 4d, 15d, fleeHealth: 0.3)
                .Slot(SkillSlotKind.Primary, SkillRule.Damage(0d, 20d).Hold())                       // air slice / cast charges into the combo primaries
                .Slot(SkillSlotKind.Secondary, SkillRule.Damage(0d, 12d).Tap())
                .Slot(SkillSlotKind.Utility, SkillRule.Mobility(8d, 20d).Charge(0.8))
                .State("Chef.OilSpillBase", SkillRule.Damage(0d, 15d).Charge(0.3))                   // oil spill, cancelled for combo swings
                .Slot(SkillSlotKind.Special, SkillRule.Burst(0d, 25d).Tap())                         // Flambe
                .State("Chef.YesChef", SkillRule.Buff(15d));

            // DroneTechBody: the same Defensive(0.6) utility as EngiBody; the paint state is
            // ignored and DroneLeap maps to Escape.
            yield return new SurvivorProfile("DroneTechBody", CombatStyle.Ranged, 10d, 25d, fleeHealth: 0.35)
                .Slot(SkillSlotKind.Primary, SkillRule.Damage(0d, 36d).Hold())
                .Slot(SkillSlotKind.Secondary, SkillRule.Damage(0d, 30d).Tap())
                .State("DroneTech.Weapon.Paint.Paint",
                    SkillRule.Ignore("drone painting needs a paint-and-release sequence"))
                .Slot(SkillSlotKind.Utility, SkillRule.Defensive(0.6))
                .State("DroneTech.DroneLeap", SkillRule.Escape())
                .Slot(SkillSlotKind.Special, SkillRule.Burst(0d, 30d).Tap().Feet())                  // call drone (drone commands use the generic behaviour)
                .Note("Operator: drone commands use the generic behaviour");

            // DrifterBody: both the Utility and Special slots are Ignore rules, leaving Primary,
            // Secondary and the tornado state as the usable entries.
            yield return new SurvivorProfile("DrifterBody", CombatStyle.Melee, 0d, 6d, fleeHealth: 0.3)
                .Slot(SkillSlotKind.Primary, SkillRule.Damage(0d, 6d).Hold())                        // half volume swing (close attacks)
                .Slot(SkillSlotKind.Secondary, SkillRule.Damage(15d, 40d).Charge(0.4).Feet())        // fling down
                .Slot(SkillSlotKind.Utility, SkillRule.Ignore("Repossess grabs and carries targets: not supported"))
                .State("Drifter.ChargeTornadoSlam", SkillRule.Mobility(8d, 20d).Charge(0.5))        // tornado storm, gap close
                .Slot(SkillSlotKind.Special, SkillRule.Ignore("Salvage / Tinker work with scrap and allies: not supported"))
                .Note("Drifter: Repossess, Salvage and Tinker are not used");

            // Enforcer2Body: the Secondary shield stance is ignored, and the two grenade states
            // get their own rules.
            yield return new SurvivorProfile("Enforcer2Body", CombatStyle.Hybrid, 4d, 20d, fleeHealth: 0.3)
                .Slot(SkillSlotKind.Primary, SkillRule.Damage(0d, 25d).Hold())
                .State("Enforcer.FireClusterGrenade", SkillRule.Damage(0d, 30d).Hold())
                .Slot(SkillSlotKind.Secondary, SkillRule.Ignore("the shield stance changes every other skill: not supported"))
                .Slot(SkillSlotKind.Utility, SkillRule.Mobility(10d, 30d).Charge(0.5))               // shield charge
                .State("Enforcer.FireTearGasGrenade", SkillRule.Damage(10d, 40d).Tap().Feet())       // tear gas (the cluster grenade primary is a different skill, primed first)
                .Slot(SkillSlotKind.Special, SkillRule.Mobility(10d, 30d).Confirm(1))                // backup mag first, shield up confirmed
                .Note("Enforcer: the shield stance is not used");

            // AcolyteBody: two transformation states are ignored, and the soul jar state is a
            // charged Damage rule with Feet.
            yield return new SurvivorProfile("AcolyteBody", CombatStyle.Melee, 0d, 8d, fleeHealth: 0.35)
                .Slot(SkillSlotKind.Primary, SkillRule.Damage(0d, 8d).Hold())                        // hold = melee only (the ranged attack is the Mark skill)
                .Slot(SkillSlotKind.Secondary, SkillRule.Damage(0d, 30d).Tap())                      // pound the ground
                .State("Acolyte.AimSoulJar", SkillRule.Damage(0d, 25d).Charge(0.4).Feet())           // Prepare the Sacrifice
                .Slot(SkillSlotKind.Utility, SkillRule.Damage(5d, 30d).Tap())                        // Mark for Sacrifice
                .Slot(SkillSlotKind.Special, SkillRule.Burst(0d, 35d).Charge(0.4))                   // Sacrifice (self-damaging, gated on the Guillotine buff)
                .State("Acolyte.EnterBodySwap", SkillRule.Ignore("transformations are not supported"))
                .State("Acolyte.EnterTransformBackpack", SkillRule.Ignore("transformations are not supported"))
                .Note("Acolyte: transformations are not used");
        }
    }
}
