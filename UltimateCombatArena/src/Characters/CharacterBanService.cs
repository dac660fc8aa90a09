/*
 * Enforces survivor and skill bans on the host for each player master. Enforce checks the master's
 * body against the bans, picks a seeded replacement once per master and caches it, then walks the
 * replacement body's skill slots and swaps banned variants in a copied loadout. Only when
 * something changed does it write the loadout back, respawn a living body in place, update the
 * static counters and announce the change. EnforceAll runs this over every player controller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UltimateCombatArena.Bots;
using UltimateCombatArena.Core.Characters;
using UltimateCombatArena.Core.Common;
using UltimateCombatArena.Core.Configuration;
using UltimateCombatArena.Diagnostics;
using UnityEngine;

namespace UltimateCombatArena.Characters;

/// <summary>
/// Replaces banned survivors and skills. Survivor replacements are applied
/// through RoR2's loadout and respawn path; skill bans are resolved by stable
/// skill keys, including skills a player selected in their lobby.
/// </summary>
internal sealed class CharacterBanService
{
    /// <summary>
    /// Applied changes per master are capped at this many for a service instance; after that
    /// Enforce returns false for that master without checking bans.
    /// </summary>
    private const int MaxAttempts = 3;
    private readonly CharacterBans _bans;
    private readonly ulong _matchSeed;
    /// <summary>
    /// Keyed by master so a player keeps the same replacement across repeated calls instead of
    /// drawing a new one each time.
    /// </summary>
    private readonly Dictionary<CharacterMaster, string> _replacements = new Dictionary<CharacterMaster, string>();
    private readonly Dictionary<CharacterMaster, int> _attempts = new Dictionary<CharacterMaster, int>();
    /// <summary>
    /// Slot layouts per body name, cached because SurvivorData.Slots walks the body catalog on each
    /// call.
    /// </summary>
    private readonly Dictionary<string, List<SkillSlotInfo>> _slots = new Dictionary<string, List<SkillSlotInfo>>();

    public CharacterBanService(SettingsStore settings, ulong matchSeed)
    {
        _bans = CharacterBans.FromSettings(settings);
        _matchSeed = matchSeed;
    }

    /// <summary>Players whose survivor or skills were changed this match, and a description of the last change.</summary>
    public static int PlayersChanged { get; private set; }
    public static string LastChange { get; private set; } = string.Empty;
    public bool IsEmpty => _bans.IsEmpty;

    public static void ResetCounters()
    {
        PlayersChanged = 0;
        LastChange = string.Empty;
    }

    /// <summary>Replaces a banned survivor and banned selected skills; a living body is respawned.</summary>
    public bool Enforce(CharacterMaster master)
    {
        if (_bans.IsEmpty || !master || !master.bodyPrefab || master.loadout == null)
        {
            return false;
        }

        _attempts.TryGetValue(master, out int attempts);
        if (attempts >= MaxAttempts)
        {
            return false;
        }

        string chosen = master.bodyPrefab.name;
        string replacement = chosen;
        // A cached replacement is reused; otherwise one is drawn. The seed index is the number of
        // replacements so far plus one, so the first replaced player uses 1, the second 2, and the
        // order players are enforced in decides who gets which body.
        if (_bans.IsBodyBanned(chosen, false) && !_replacements.TryGetValue(master, out replacement!))
        {
            List<string> picks = BotRoster.AvailableBodies();
            var random = SeedDeriver.Create(_matchSeed, "uca.characters", _replacements.Count + 1);
            // With no allowed body returned, the chosen body is kept and cached, so this master is
            // not redrawn and only skill bans can still apply.
            replacement = _bans.Replacement(chosen, picks, false, random) ?? chosen;
            _replacements[master] = replacement;
        }

        // When no swap happened the existing prefab is reused without a catalog lookup.
        GameObject? replacementBody = replacement == chosen
            ? master.bodyPrefab
            : BodyCatalog.FindBodyPrefab(replacement);
        if (!replacementBody)
        {
            Log.Error($"[Bans] Replacement body {replacement} not found; {chosen} kept.");
            return false;
        }

        BodyIndex replacementIndex = BodyCatalog.FindBodyIndex(replacementBody);
        var loadout = new Loadout();
        // Works on a copy so the master's loadout stays untouched unless a change is committed
        // below.
        master.loadout.Copy(loadout);
        var changes = new List<string>();
        foreach (SkillSlotInfo slot in SlotsOf(replacement))
        {
            // Variants are read under the replacement body's index, so after a survivor swap the
            // skills checked are the ones stored for the new body.
            int chosenVariant = (int)loadout.bodyLoadoutManager.GetSkillVariant(replacementIndex, slot.SlotIndex);
            int resolved = _bans.ResolveVariant(replacement, slot.Keys, chosenVariant, slot.DefaultVariant);
            // Unchanged or out-of-range results are skipped, e.g. a resolved 3 on a slot with
            // three variants (0 to 2).
            if (resolved == chosenVariant || resolved < 0 || resolved >= slot.Variants.Count)
            {
                continue;
            }

            loadout.bodyLoadoutManager.SetSkillVariant(replacementIndex, slot.SlotIndex, (uint)resolved);
            // Skill pairs are described only when the survivor was kept; after a survivor swap the
            // message names only the bodies.
            if (chosenVariant >= 0 && chosenVariant < slot.Variants.Count && chosen == replacement)
            {
                changes.Add(slot.Variants[chosenVariant].Name + " → " + slot.Variants[resolved].Name);
            }
        }

        bool survivorChanged = replacement != chosen;
        if (!survivorChanged && changes.Count == 0)
        {
            return false;
        }

        // The attempt is counted only when a change will be written, so calls that find nothing to
        // do never use up the cap.
        _attempts[master] = attempts + 1;
        if (survivorChanged)
        {
            master.bodyPrefab = replacementBody;
        }

        master.SetLoadoutServer(loadout);
        CharacterBody body = master.GetBody();
        // Only a living body is respawned, at its current foot position and rotation.
        if (body != null && body && body.healthComponent && body.healthComponent.alive)
        {
            master.Respawn(body.footPosition, body.transform.rotation);
        }

        string name = Util.GetBestMasterName(master);
        PlayersChanged++;
        LastChange = name + ": " + chosen + "→" + replacement +
            (changes.Count > 0 ? ", skills " + string.Join(", ", changes) : string.Empty);
        Log.Info("[Bans] " + LastChange + ".");
        if (survivorChanged)
        {
            // Survivor swaps are announced by display name; skill-only changes announce the list
            // of old-to-new variant pairs.
            Match.MatchAnnouncer.SurvivorReplaced(name,
                SurvivorData.SurvivorName(chosen), SurvivorData.SurvivorName(replacement));
        }
        else
        {
            Match.MatchAnnouncer.SkillsReplaced(name, string.Join(", ", changes));
        }

        return true;
    }

    private List<SkillSlotInfo> SlotsOf(string body)
    {
        if (!_slots.TryGetValue(body, out List<SkillSlotInfo>? slots))
        {
            slots = SurvivorData.Slots(body);
            _slots[body] = slots;
        }

        return slots;
    }

    /// <summary>
    /// Returns how many players were changed; masters at the cap or with nothing banned count as
    /// zero.
    /// </summary>
    public int EnforceAll() =>
        PlayerCharacterMasterController.instances
            .Where(pc => pc && pc.master)
            .Count(pc => Enforce(pc.master));
}
