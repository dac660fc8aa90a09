/*
 * Spawns computer-controlled fighters around the players and prepares their skills and reports.
 * BotRoster.Spawn works out how many bots fit, resolves their characters from the lineup, bans and
 * allowed bodies, and places each one on a ring. Each bot gets a skill loadout that respects bans,
 * and the game's own AI on its master is switched off. AttachBrains then adds a BotBrain to each
 * bot participant's master, seeded per participant. PressSequence turns a skill rule into
 * per-frame button states, and BotStatus collects counters and labels for a per-bot text report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using RoR2.ExpansionManagement;
using UltimateCombatArena.Characters;
using UltimateCombatArena.Content;
using UltimateCombatArena.Core.Bots;
using UltimateCombatArena.Core.Characters;
using UltimateCombatArena.Core.Common;
using UltimateCombatArena.Core.Configuration;
using UltimateCombatArena.Diagnostics;
using UltimateCombatArena.Match;
using UnityEngine;

namespace UltimateCombatArena.Bots
{
    /// <summary>
    /// Models one skill activation as a timeline. Step is called once per update with that frame's
    /// delta and returns whether to hold the button, whether to fire a release pulse, and whether
    /// the sequence is over. Time and ticks accumulate, so each activation needs a fresh instance.
    /// </summary>
    internal sealed class PressSequence
    {
        /// <summary>
        /// Hard cap for every mode: once accumulated time passes 4 s, Step reports ended with
        /// nothing pressed, so a long HoldSeconds or many confirm presses is cut off here.
        /// </summary>
        private const float MaxDuration = 4f;
        private float _elapsed;
        private int _ticks;

        public PressSequence(SkillSlotKind slot, SkillRule rule)
        {
            Slot = slot;
            Rule = rule;
        }

        public SkillSlotKind Slot { get; }
        public SkillRule Rule { get; }

        /// <summary>
        /// Time and ticks advance before the mode is checked, so the first call sees _ticks == 1
        /// and _elapsed == dt.
        /// </summary>
        public (bool Press, bool Release, bool Ended) Step(float dt)
        {
            _elapsed += dt;
            _ticks++;
            if (_elapsed > MaxDuration)
            {
                return (false, false, true);
            }

            switch (Rule.Press)
            {
                case PressMode.Tap:
                    // Tap presses on the first call only and ends on the second, giving exactly
                    // one pressed frame.
                    return (_ticks == 1, false, _ticks >= 2);

                case PressMode.Charge:
                    // Charge keeps the button down for one second of accumulated time, then ends.
                    return (_elapsed < 1.0f, false, _elapsed >= 1.0f);

                case PressMode.Hold:
                    // Hold ends one frame after pressing stops, which leaves a frame with the
                    // button up. For example, with HoldSeconds 0.5 and dt 0.1, the press runs
                    // until _elapsed reaches 0.5 and the sequence ends at 0.6.
                    return (_elapsed < Rule.HoldSeconds, false, _elapsed >= Rule.HoldSeconds + dt);

                case PressMode.Confirm:
                {
                    // Confirm presses once on the first tick, then pulses release at 0.30 s, 0.70
                    // s, 1.10 s and so on, once per ConfirmPresses.
                    bool press = _ticks == 1;
                    bool release = false;
                    for (int i = 0; i < Rule.ConfirmPresses; i++)
                    {
                        float t = 0.30f + i * 0.40f;
                        // Each pulse window is 1.5 frames wide, so at a steady frame rate at least
                        // one step lands in it.
                        release |= _elapsed >= t && _elapsed < t + dt * 1.5f;
                    }

                    // For example, with 2 confirm presses the pulses come at 0.30 and 0.70 s, and
                    // the sequence ends at 1.10 s.
                    return (press, release, _elapsed >= 0.30f + Rule.ConfirmPresses * 0.40f);
                }

                case PressMode.HoldConfirm:
                {
                    // HoldConfirm holds until hold + 0.25 s and pulses release at the hold
                    // time. For example, with HoldSeconds 1 and dt 0.02, release is true while _elapsed
                    // is in [1.00, 1.03), the press lasts until 1.25 s, and the sequence ends at
                    // 1.27 s.
                    float hold = (float)Rule.HoldSeconds;
                    bool release = _elapsed >= hold && _elapsed < hold + dt * 1.5f;
                    return (_elapsed < hold + 0.25f, release, _elapsed >= hold + 0.25f + dt);
                }

                default:
                    // Any other press mode ends at once without pressing.
                    return (false, false, true);
            }
        }
    }

    /// <summary>
    /// Mutable per-bot labels and counters, rendered by Describe as a multi-line report.
    /// </summary>
    internal sealed class BotStatus
    {
        public string Profile { get; set; } = string.Empty;
        public string Difficulty { get; set; } = string.Empty;
        public string Notes { get; set; } = string.Empty;
        public string Mode { get; set; } = string.Empty;
        public string Target { get; set; } = string.Empty;
        public string Tactic { get; set; } = string.Empty;
        public string Skills { get; set; } = string.Empty;
        public string Navigation { get; set; } = string.Empty;
        public string Equipment { get; set; } = "-";
        public string Shopping { get; set; } = string.Empty;
        /// <summary>
        /// Keyed by skill slot; Describe lists the entries in slot order.
        /// </summary>
        public Dictionary<SkillSlotKind, int> Uses { get; } = new Dictionary<SkillSlotKind, int>();
        public int Combos { get; set; }
        public int Mistakes { get; set; }
        public int EquipmentUses { get; set; }
        public int StuckRecoveries { get; set; }
        public int FallRecoveries { get; set; }
        public int ConfirmWatchdog { get; set; }
        public int GameAiSwitchedOff { get; set; }

        /// <summary>
        /// Equipment shows "-" until it is set, and the "not used" line is added only when Notes is
        /// non-empty.
        /// </summary>
        public string Describe(string name)
        {
            return name + " — " + Profile + ", " + Difficulty + "; mode " + Mode + "\n"
                   + $"  target: {Target}\n  tactic: {Tactic}\n  skills: {Skills}\n  navigation: {Navigation}\n"
                   + $"  equipment: {Equipment} (used {EquipmentUses})\n"
                   + "  shopping: " + Shopping + "\n"
                   + $"  skill uses: {string.Join(", ", Uses.OrderBy(kv => kv.Key).Select(kv => $"{kv.Key} {kv.Value}"))}; "
                   + $"combos {Combos}; mistakes {Mistakes}; "
                   + $"stuck recoveries {StuckRecoveries}; fall recoveries {FallRecoveries}; "
                   + $"game AI switched off {GameAiSwitchedOff}x; confirm watchdog {ConfirmWatchdog}x"
                   + (Notes.Length > 0 ? "\n  not used: " + Notes : string.Empty);
        }
    }

    internal static class BotRoster
    {
        /// <summary>
        /// Used only when the picked body has no AI master prefab of its own; the real body is
        /// forced onto the master in SpawnOne.
        /// </summary>
        private const string FallbackMaster = "RoR2/Base/Characters/Commando/CommandoMonsterMaster.prefab";

        /// <summary>
        /// Returns survivor body prefab names in catalog order. It skips null, hidden or bodiless
        /// survivors and those whose required expansion is off in the current run. With no run, the
        /// expansion check is skipped.
        /// </summary>
        public static List<string> AvailableBodies()
        {
            var bodies = new List<string>();
            foreach (var survivor in SurvivorCatalog.orderedSurvivorDefs)
            {
                if (!survivor || survivor.hidden || !survivor.bodyPrefab)
                {
                    continue;
                }

                var requirement = survivor.bodyPrefab.GetComponent<ExpansionRequirementComponent>();
                if (requirement && requirement.requiredExpansion && Run.instance && !Run.instance.IsExpansionEnabled(requirement.requiredExpansion))
                {
                    continue;
                }

                bodies.Add(survivor.bodyPrefab.name);
            }

            return bodies;
        }

        public static List<(CharacterMaster Master, string DisplayName, BotPick Pick)> Spawn(
            SettingsStore settings, ulong matchSeed, int humans, Vector3 near)
        {
            var spawned = new List<(CharacterMaster Master, string DisplayName, BotPick Pick)>();
            // Caps the requested count by the free participant slots. For example, 6 requested, a
            // maximum of 8 and 4 humans gives a ceiling of 4, so 4 bots spawn and a warning is
            // logged; a negative ceiling clamps to 0.
            int count = settings.Get(UcaSettings.Bots.Count);
            int ceiling = settings.Get(UcaSettings.General.MaxParticipants) - humans;
            int wanted = Mathf.Clamp(count, 0, Mathf.Max(0, ceiling));
            if (wanted < count)
            {
                Log.Warning($"[Bots] {count} bots requested, only {wanted} fit general.maxParticipants with {humans} players.");
            }

            if (wanted == 0)
            {
                return spawned;
            }

            var bans = CharacterBans.FromSettings(settings);
            var available = bans.AllowedBodies(AvailableBodies(), bot: true);
            // This LINQ query is deferred, so the human bodies are read when Resolve enumerates
            // it.
            var humanBodies = PlayerCharacterMasterController.instances
                .Where(p => p && p.master && p.master.bodyPrefab)
                .Select(p => p.master.bodyPrefab.name);
            // The lineup, each bot's loadout and each brain derive their random streams from the
            // same match seed with different index arguments, so a given seed and settings
            // reproduce the same picks.
            var rng = SeedDeriver.Create(matchSeed, "uca.bots", 0);
            var picks = BotLineup.Resolve(
                BotLineup.Parse(settings.Get(UcaSettings.Bots.Lineup), wanted, settings.Get(UcaSettings.Bots.Difficulty)),
                available,
                humanBodies,
                rng);
            bool randomLoadout = settings.Get(UcaSettings.Bots.RandomLoadout);
            var nameCount = new Dictionary<string, int>();
            for (int i = 0; i < picks.Count; i++)
            {
                var pick = picks[i];
                // Circle the spawn point, one unit above it.
                Vector3 position = near + Quaternion.Euler(0f, 360f * i / picks.Count, 0f) * Vector3.forward * 4f + Vector3.up;
                // The ring above is 4 units in radius with equal angles, e.g. 3 picks at 0, 120
                // and 240 degrees. Each bot's loadout uses its own stream, indexed i + 1.
                CharacterMaster master = SpawnOne(pick, position, randomLoadout, bans,
                    SeedDeriver.Create(matchSeed, "uca.bots", i + 1, 1));
                // Failed spawns are dropped, so the result can be shorter than picks while the
                // ring spacing still counts every pick.
                if (master == null)
                {
                    continue;
                }

                string survivorName = SurvivorName(pick.Body);
                // Repeated survivors are numbered by spawn order: the first keeps the plain name,
                // the second gets " 2", the third " 3".
                nameCount.TryGetValue(survivorName, out int order);
                nameCount[survivorName] = order + 1;
                string name = Language.GetStringFormatted("UCA_BOT_NAME",
                    order == 0 ? survivorName : survivorName + " " + (order + 1));
                spawned.Add((master, name, pick));
            }

            Log.Info("[Bots] " + spawned.Count + " bots: " + string.Join("; ", spawned.Select(r => $"{r.DisplayName} = {r.Pick}")) + ".");
            return spawned;
        }

        /// <summary>
        /// Skips participants whose master is null or destroyed, or who carry no Bot pick. Each
        /// brain gets tuning from the bot's difficulty and a stream seeded by the participant id.
        /// </summary>
        public static void AttachBrains(IEnumerable<MatchParticipant> bots, SettingsStore settings, ulong matchSeed)
        {
            foreach (var participant in bots)
            {
                if (participant.Master == null || !participant.Master || participant.Bot == null)
                {
                    continue;
                }

                var brain = participant.Master.gameObject.AddComponent<BotBrain>();
                brain.Init(
                    participant,
                    BotTuning.From(participant.Bot.Difficulty, settings),
                    SeedDeriver.Create(matchSeed, "uca.bots", participant.Id.Value, 2),
                    settings);
            }
        }

        private static CharacterMaster SpawnOne(BotPick pick, Vector3 position, bool randomLoadout, CharacterBans bans, DeterministicRandom rng)
        {
            GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(pick.Body);
            if (!bodyPrefab)
            {
                Log.Error("[Bots] Body " + pick.Body + " not found; bot skipped.");
                return null;
            }

            BodyIndex bodyIndex = BodyCatalog.FindBodyIndex(bodyPrefab);
            // Looks up the AI master registered for this body; the Commando master is the
            // fallback.
            var masterPrefab = MasterCatalog.GetMasterPrefab(MasterCatalog.FindAiMasterIndexForBody(bodyIndex));
            if (!masterPrefab)
            {
                masterPrefab = GameAssets.Load<GameObject>(FallbackMaster);
            }

            if (!masterPrefab)
            {
                Log.Error("[Bots] No master prefab for " + pick.Body + "; bot skipped.");
                return null;
            }

            Loadout loadout = BuildLoadout(bodyPrefab, bodyIndex, SurvivorProfiles.Get(pick.Body), randomLoadout, bans, rng);
            // Summons on the player team, past the team member limit and without ambient level.
            CharacterMaster master = new MasterSummon
            {
                masterPrefab = masterPrefab,
                position = position,
                rotation = Quaternion.identity,
                teamIndexOverride = TeamIndex.Player,
                ignoreTeamMemberLimit = true,
                useAmbientLevel = false,
                loadout = loadout,
                preSpawnSetupCallback = m =>
                {
                    // The callback sets the picked body on the master so the right body spawns
                    // even with the fallback master, and keeps the master alive after its body
                    // dies.
                    m.bodyPrefab = bodyPrefab;
                    m.destroyOnBodyDeath = false;
                },
            }.Perform();
            if (!master)
            {
                Log.Error("[Bots] Could not spawn " + pick.Body + ".");
                return null;
            }

            // The game's own AI must not fight the planner; UCA's BotBrain is the mind.
            foreach (var ai in master.AiComponents)
            {
                if (ai)
                {
                    ai.enabled = false;
                    if (ai.stateMachine)
                    {
                        ai.stateMachine.enabled = false;
                    }
                }
            }

            // Keeps bot deaths from ending the run.
            master.preventGameOver = true;
            return master;
        }

        /// <summary>
        /// Fills one variant per skill family, starting from the family default. Variants count as
        /// candidates only if they have a skill def and, for Primary through Special, the profile's
        /// rule for that skill is usable.
        /// </summary>
        private static Loadout BuildLoadout(GameObject bodyPrefab, BodyIndex bodyIndex, SurvivorProfile profile, bool random, CharacterBans bans, DeterministicRandom rng)
        {
            var loadout = new Loadout();
            var slots = BodyCatalog.GetBodyPrefabSkillSlots(bodyIndex) ?? Array.Empty<GenericSkill>();
            var locator = bodyPrefab.GetComponent<SkillLocator>();
            for (int i = 0; i < slots.Length; i++)
            {
                var family = slots[i] ? slots[i].skillFamily : null;
                if (!family || family.variants == null || family.variants.Length == 0)
                {
                    continue;
                }

                uint chosen = family.defaultVariantIndex;
                // Without a locator the slot is -1, so it falls outside the checked range and
                // every defined variant is a candidate.
                var slot = locator ? locator.FindSkillSlot(slots[i]) : (SkillSlot)(-1);
                bool slotMatters = (int)slot >= 0 && (int)slot <= (int)SkillSlot.Special;
                int count = family.variants.Length;
                var names = new List<string>(count);
                var candidates = new List<uint>();
                for (uint v = 0; (int)v < count; v++)
                {
                    var def = family.variants[v].skillDef;
                    // One name per variant, with "variant" + index for missing defs, so list
                    // positions match the variant indices the bans work with.
                    names.Add(def ? SurvivorData.SkillName(def) : "variant" + v);
                    if (def && (!slotMatters || profile.Resolve((SkillSlotKind)slot, def.activationState.typeName).Rule.IsUsable))
                    {
                        candidates.Add(v);
                    }
                }

                var allowed = bans.AllowedVariants(bodyPrefab.name, names);
                var open = candidates.Where(v => allowed.Contains((int)v)).ToList();
                // Random mode picks uniformly among candidates that are not banned. Otherwise the
                // default is kept if allowed, even when its rule is unusable; if it is banned, the
                // first open candidate is used, or else the bans resolve a variant.
                if (random && slotMatters && open.Count > 0)
                {
                    chosen = open[rng.NextInt(open.Count)];
                }
                else if (!allowed.Contains((int)chosen))
                {
                    chosen = open.Count > 0 ? open[0] : (uint)bans.ResolveVariant(bodyPrefab.name, names, (int)chosen, (int)family.defaultVariantIndex);
                }

                // i is the body's slot index in catalog order, matching the order of the slots
                // array.
                loadout.bodyLoadoutManager.SetSkillVariant(bodyIndex, i, chosen);
            }

            return loadout;
        }

        /// <summary>
        /// Returns the localized survivor display name, or the raw body name when no survivor uses
        /// that body.
        /// </summary>
        private static string SurvivorName(string body)
        {
            var survivor = SurvivorCatalog.orderedSurvivorDefs.FirstOrDefault(d => d && d.bodyPrefab && d.bodyPrefab.name == body);
            return survivor != null ? Language.GetString(survivor.displayNameToken) : body;
        }
    }
}
