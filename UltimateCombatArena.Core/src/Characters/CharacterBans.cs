/*
 * Holds three case-insensitive ban sets (player bodies, bot bodies and body.skill pairs) and
 * answers selection questions against them. Every choice method filters the given options by the
 * bans and, if nothing survives, returns the unfiltered options instead, so bans alone never leave
 * a selection empty. The two Would methods let a settings editor check ahead whether one more ban
 * would trigger that fallback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UltimateCombatArena.Core.Chests;
using UltimateCombatArena.Core.Configuration;
using UltimateCombatArena.Core.Common;

namespace UltimateCombatArena.Core.Characters
{
    /// <summary>
    /// The body and skill-slot ban lists, parsed. A body pool or skill slot
    /// that would end up empty falls back to the unbanned choices, so banning
    /// everything can't lock anyone out.
    /// </summary>
    public sealed class CharacterBans
    {
        public CharacterBans(
            IEnumerable<string> playerBodies = null,
            IEnumerable<string> botBodies = null,
            IEnumerable<string> skills = null)
        {
            // Null lists become empty sets, and entries differing only in letter case collapse
            // into one.
            PlayerBodies = new HashSet<string>(playerBodies ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            BotBodies = new HashSet<string>(botBodies ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            Skills = new HashSet<string>(skills ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        }

        public IReadOnlyCollection<string> PlayerBodies { get; }
        public IReadOnlyCollection<string> BotBodies { get; }
        public IReadOnlyCollection<string> Skills { get; }
        public bool IsEmpty { get { return PlayerBodies.Count == 0 && BotBodies.Count == 0 && Skills.Count == 0; } }

        public static CharacterBans FromSettings(SettingsStore store)
        {
            return new CharacterBans(
                KeyListParser.ParseKeys(store.Get<string>(UcaSettings.Characters.BannedForPlayers)),
                KeyListParser.ParseKeys(store.Get<string>(UcaSettings.Characters.BannedForBots)),
                KeyListParser.ParseKeys(store.Get<string>(UcaSettings.Characters.BannedSkills)));
        }

        /// <summary>
        /// Skill bans are stored in this joined form: body "Mage" with skill "Fireball" gives
        /// "Mage.Fireball".
        /// </summary>
        public static string SkillKey(string body, string skill) { return body + "." + skill; }

        public bool IsBodyBanned(string body, bool bot) { return (bot ? BotBodies : PlayerBodies).Contains(body); }

        public bool IsSkillBanned(string body, string skill) { return Skills.Contains(SkillKey(body, skill)); }

        /// <summary>The available bodies minus the banned ones; all of them
        /// when everything would be banned (the guard).</summary>
        public IReadOnlyList<string> AllowedBodies(IReadOnlyList<string> available, bool bot)
        {
            var allowed = available.Where(b => !IsBodyBanned(b, bot)).ToList();
            // The fallback copies available itself, so when every body is banned all of them come
            // back, banned ones included.
            return allowed.Count > 0 ? allowed : available.ToList();
        }

        /// <summary>A random allowed body different from <paramref name="body"/>,
        /// off the caller's seeded <paramref name="rng"/>; null when the current
        /// pick is fine.</summary>
        public string Replacement(string body, IReadOnlyList<string> available, bool bot, DeterministicRandom rng)
        {
            IReadOnlyList<string> allowed = AllowedBodies(available, bot);
            // Because of the fallback, a banned body is kept when everything is banned. An empty
            // available list also gives null, so no pick is made from zero items.
            if (allowed.Contains(body, StringComparer.OrdinalIgnoreCase) || allowed.Count == 0) return null;
            // A random number is drawn only here, so a body that needs no replacement leaves the
            // caller's seeded sequence untouched.
            return allowed[rng.NextInt(allowed.Count)];
        }

        /// <summary>The variant indices whose skill isn't banned for
        /// <paramref name="body"/>; all of them when doing so would ban the
        /// whole slot.</summary>
        public IReadOnlyList<int> AllowedVariants(string body, IReadOnlyList<string> variantSkills)
        {
            var allowed = Enumerable.Range(0, variantSkills.Count).Where(
                i => !IsSkillBanned(body, variantSkills[i])).ToList();
            return allowed.Count > 0 ? allowed : Enumerable.Range(0, variantSkills.Count).ToList();
        }

        /// <summary>
        /// <paramref name="chosen"/> when it's allowed; else the slot's default
        /// variant if that's allowed; else the first allowed one.
        /// </summary>
        public int ResolveVariant(string body, IReadOnlyList<string> variantSkills, int chosen, int defaultVariant)
        {
            // With no variants, the chosen index is returned unchecked, since there is nothing to
            // filter.
            if (variantSkills.Count == 0) return chosen;
            IReadOnlyList<int> allowed = AllowedVariants(body, variantSkills);
            if (allowed.Contains(chosen)) return chosen;
            // For variants A, B, C with B banned, chosen 1 and default 0, the result is 0. With A
            // banned too, it is 2, the first allowed.
            if (!allowed.Contains(defaultVariant)) return allowed[0];
            return defaultVariant;
        }

        /// <summary>Whether banning <paramref name="body"/> would leave
        /// <paramref name="available"/> all-banned.</summary>
        public static bool WouldBanEverySurvivor(IEnumerable<string> available, IReadOnlyCollection<string> banned, string body)
        {
            // The banned list here is the caller's, not this instance's. An empty available list
            // returns true.
            return available.All(b => banned.Contains(b, StringComparer.OrdinalIgnoreCase)
                                      || string.Equals(b, body, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Whether banning <paramref name="skill"/> on <paramref name="body"/>
        /// bans the whole slot (every variant).</summary>
        public bool WouldBanWholeSlot(string body, IReadOnlyList<string> variantSkills, string skill)
        {
            // Checks against this instance's skill bans plus the proposed one. An empty variant
            // list returns true.
            return variantSkills.All(s => IsSkillBanned(body, s) || string.Equals(s, skill, StringComparison.OrdinalIgnoreCase));
        }
    }
}
