/*
 * Connects the arena match to the game in four ways. HostPresetFile keeps the host's preset text
 * files under the BepInEx config folder: it applies the active preset to a SettingsStore, saves
 * the active and user presets as the settings that differ from their defaults, and rewrites an
 * example listing on every load. MatchAnnouncer turns match events into broadcast chat messages,
 * made of a localization token plus parameters formatted with the invariant culture.
 * OwnershipService follows owner chains from summons to a participant, using the game's minion
 * ownership first and then resolvers registered through UcaApi, and classifies bodies by kind and
 * arena. MatchParticipant pairs a core participant record with its CharacterMaster.
 */
namespace UltimateCombatArena.Match;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UltimateCombatArena.Arenas;
using UltimateCombatArena.Core.Configuration;
using UltimateCombatArena.Core.Match;
using UltimateCombatArena.Core.Players;
using UltimateCombatArena.Core.Presets;
using UltimateCombatArena.Diagnostics;

/// <summary>
/// The host's match preset (UltimateCombatArena/match-preset.txt). Only the host's file is used.
/// An unknown setting or bad value is reported and skipped; a broken file leaves the defaults in place.
/// </summary>
internal static class HostPresetFile
{
    /// <summary>Folder under the BepInEx config directory; created by the host on first start.</summary>
    public static string Folder => Path.Combine(BepInEx.Paths.ConfigPath, "UltimateCombatArena");

    /// <summary>The preset that is read and applied. Delete it to fall back to the defaults.</summary>
    public static string ActivePath => Path.Combine(Folder, "match-preset.txt");

    /// <summary>An up-to-date listing of every setting that affects the game; rewritten at every start.</summary>
    public static string ExamplePath => Path.Combine(Folder, "match-preset.example.txt");

    /// <summary>
    /// Creates the folder and rewrites the example before looking for the active file, so the
    /// example exists even when no preset does. A missing file returns without touching the store.
    /// Any exception inside the try goes to the catch and resets the store, including one from
    /// creating the folder or writing the example.
    /// </summary>
    public static void LoadInto(SettingsStore store)
    {
        try
        {
            Directory.CreateDirectory(Folder);
            WriteExample();

            if (!File.Exists(ActivePath))
            {
                Log.Info("No match preset file (" + ActivePath + "); default settings are used.");

                return;
            }

            // Apply does not throw on an unknown key or a bad value. It counts and collects them,
            // so these only produce warnings below and the rest of the preset still applies.
            var preset = PresetSerializer.Deserialize(File.ReadAllText(ActivePath, Encoding.UTF8));
            var report = PresetApplier.Apply(preset, store);

            Log.Info($"Match preset '{preset.Name}' applied: {report.Applied} values.");

            foreach (var unknown in report.UnknownKeys)
            {
                Log.Warning($"Preset: unknown setting '{unknown}' ignored.");
            }

            foreach (var invalid in report.InvalidValues)
            {
                Log.Warning("Preset: " + invalid);
            }
        }
        catch (Exception exception)
        {
            Log.Error("Match preset file could not be read, default settings are used: " + exception.Message);

            // A bad value may have landed before the failure; the defaults are the safe state.
            store.ResetToDefaults();
        }
    }

    /// <summary>User presets, one file per preset.</summary>
    public static string PresetsFolder => Path.Combine(Folder, "presets");

    /// <summary>Contents of the active preset (deviations from the defaults). Name: the active
    /// preset's, "Balanced Arena" when there is none.</summary>
    public static SettingsStore LoadActiveStore(out string name)
    {
        // Starts from a new default store rather than the live one, so a failure here never
        // changes the running settings. The name stays "Balanced Arena" when the file is missing
        // or cannot be read, and also when Apply throws, because the name is assigned only after
        // Apply returns.
        var store = UcaSettings.CreateDefaultStore();
        name = "Balanced Arena";

        try
        {
            if (File.Exists(ActivePath))
            {
                var preset = PresetSerializer.Deserialize(File.ReadAllText(ActivePath, Encoding.UTF8));

                // The report from Apply is dropped on this path, so unknown keys and invalid
                // values are not logged here, unlike in LoadInto.
                PresetApplier.Apply(preset, store);
                name = preset.Name;
            }
        }
        catch (Exception exception)
        {
            Log.Warning("Active preset could not be read (" + exception.Message + "); the menu starts from the defaults.");
            store.ResetToDefaults();
        }

        return store;
    }

    /// <summary>Writes the active preset: <paramref name="name"/> and every changed setting.</summary>
    public static void SaveActive(string name, SettingsStore store)
    {
        // Nothing here catches exceptions, so an IO failure reaches the caller. The file is
        // written as UTF-8 without a byte order mark.
        Directory.CreateDirectory(Folder);
        File.WriteAllText(ActivePath, PresetSerializer.Serialize(ToPreset(name, store)), new UTF8Encoding(false));

        // The logged count matches the number of entries ToPreset wrote, because both call
        // ExportValues(true).
        Log.Info($"Match settings saved as the active preset '{name}' ({store.ExportValues(true).Count} changed values).");
    }

    /// <summary>Every readable user preset, in file name order; unreadable files are logged and skipped.</summary>
    public static List<Preset> UserPresets()
    {
        var presets = new List<Preset>();

        // A missing folder yields an empty list and is not created here.
        if (!Directory.Exists(PresetsFolder))
        {
            return presets;
        }

        // Sorting by ordinal, case-insensitive file name makes the order independent of the file
        // system's enumeration order. Each preset's Name comes from the file contents, not from
        // the file name, so two files can give presets with the same name.
        foreach (var file in Directory.GetFiles(PresetsFolder, "*.txt").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                presets.Add(PresetSerializer.Deserialize(File.ReadAllText(file, Encoding.UTF8)));
            }
            catch (Exception exception)
            {
                Log.Warning("Preset file " + Path.GetFileName(file) + " skipped: " + exception.Message);
            }
        }

        return presets;
    }

    /// <summary>Writes (or overwrites) a user preset file: <paramref name="name"/> plus every changed setting.</summary>
    public static void SaveUserPreset(string name, SettingsStore store)
    {
        Directory.CreateDirectory(PresetsFolder);

        // The file name is built from the sanitized name. Names that sanitize to the same text
        // overwrite each other: "a/b" and "a_b" both become a_b.txt.
        File.WriteAllText(UserPresetPath(name),
                          PresetSerializer.Serialize(ToPreset(name, store)), new UTF8Encoding(false));
    }

    /// <summary>Deletes a user preset by name; false when it does not exist.</summary>
    public static bool DeleteUserPreset(string name)
    {
        // Looks the file up through the same sanitizing as SaveUserPreset. A file whose name
        // differs from the name stored inside it is not found by that stored name.
        var path = UserPresetPath(name);

        if (!File.Exists(path))
        {
            return false;
        }

        File.Delete(path);

        return true;
    }

    /// <summary>Converts the current store into a preset on <paramref name="name"/>: every setting
    /// that is not at its default value.</summary>
    public static Preset ToPreset(string name, SettingsStore store)
    {
        var preset = new Preset { Name = name };

        // The indexer assignment overwrites rather than throws if a key appears twice. Only the
        // entries that ExportValues(true) returns are written.
        foreach (var entry in store.ExportValues(true))
        {
            preset.Values[entry.Key] = entry.Value;
        }

        return preset;
    }

    private static string UserPresetPath(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // A null name becomes "preset". Each character in the platform's invalid file name set
        // becomes '_', and surrounding whitespace is trimmed. On Windows, " my:set " becomes
        // "my_set".
        var clean = new string((name ?? "preset").Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim();

        // A name that is empty after trimming, such as "   ", maps to preset.txt.
        return Path.Combine(PresetsFolder, (clean.Length == 0 ? "preset" : clean) + ".txt");
    }

    private static void WriteExample()
    {
        // Uses a new default store, so the example shows default values and never the host's
        // current ones.
        var store = UcaSettings.CreateDefaultStore();
        var builder = new StringBuilder();

        builder.AppendLine("# Ultimate Combat Arena: example match preset (rewritten on every start).");
        builder.AppendLine("# Copy to match-preset.txt next to this file and change values. Only the host's file is used.");
        builder.AppendLine("# Listed below: every setting that currently affects the game, with its default value.");
        builder.AppendLine("@format=" + Preset.CurrentFormatVersion.ToString(System.Globalization.CultureInfo.InvariantCulture));
        builder.AppendLine("@name=My match");

        // Lists only definitions whose Status is InGame. Each one gets a line with its Affects
        // text, then a key=value line read through GetAsString.
        foreach (var definition in UcaSettings.Schema.All.Where(d => d.Status == ImplementationStatus.InGame))
        {
            builder.AppendLine("# " + definition.Affects);
            builder.AppendLine(definition.Key + "=" + store.GetAsString(definition.Key));
        }

        File.WriteAllText(ExamplePath, builder.ToString(), new UTF8Encoding(false));
    }
}

/// <summary>Chat announcements of the flow, local and in network games.</summary>
internal static class MatchAnnouncer
{
    public static void Phase(MatchPhase phase, int round)
    {
        // Only Farming and Preparation produce a message; every other phase sends nothing.
        switch (phase)
        {
            case MatchPhase.Farming: Send("UCA_CHAT_FARMING", round.ToString(System.Globalization.CultureInfo.InvariantCulture)); break;
            case MatchPhase.Preparation: Send("UCA_CHAT_PREPARATION", round.ToString(System.Globalization.CultureInfo.InvariantCulture)); break;
        }
    }

    public static void Lobby(int round, int seconds)
    {
        // Round 0 selects the opening token. Any other round uses the regular lobby token, and
        // only the seconds are passed as a parameter.
        Send(round == 0 ? "UCA_CHAT_LOBBY_OPENING" : "UCA_CHAT_LOBBY",
             seconds.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    public static void Duel(Duelist a, Duelist b)
    {
        Send("UCA_CHAT_DUEL", a.Participant.Core.DisplayName, b.Participant.Core.DisplayName);
    }

    public static void DuelResult(UltimateCombatArena.Core.Rounds.DuelSettlement settlement, ParticipantRegistry registry)
    {
        // Falls back to the id's ToString when the registry has no entry, so a message is still
        // sent for a participant who is no longer registered.
        string Name(ParticipantId id) => registry.Get(id)?.Core.DisplayName ?? id.ToString();
        var outcome = settlement.Outcome;

        if (outcome.Kind == UltimateCombatArena.Core.Rounds.DuelResultKind.Win)
        {
            // The loser's lives are read from the registry when this runs, so they show the count
            // after the settlement was applied to that entry.
            Send("UCA_CHAT_DUEL_WIN", Name(outcome.Winner!.Value), Name(outcome.Loser!.Value),
                 registry.Get(outcome.Loser.Value)?.Core.Lives.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty);
        }
        else
        {
            // Every kind other than Win and Draw sends the cancelled token.
            Send(outcome.Kind == UltimateCombatArena.Core.Rounds.DuelResultKind.Draw ? "UCA_CHAT_DUEL_DRAW" : "UCA_CHAT_DUEL_CANCELLED",
                 Name(outcome.Pair.A), Name(outcome.Pair.B));
        }

        // Eliminations are announced after the duel result, one message per eliminated id.
        foreach (var id in settlement.Eliminated)
        {
            Send("UCA_CHAT_ELIMINATED", Name(id));
        }
    }

    public static void Standings(UltimateCombatArena.Core.Rounds.ClassicDuelMatch match, ParticipantRegistry registry)
    {
        // Eliminated players are left out, and the others are joined as "name lives" pairs, for
        // example "Red 3, Blue 1".
        var list = string.Join(", ", match.Standings
            .Where(p => !p.IsEliminated)
            .Select(p => $"{p.DisplayName} {p.Lives}"));

        Send("UCA_CHAT_STANDINGS", list);
    }

    public static void Winner(UltimateCombatArena.Core.Rounds.ClassicDuelMatch match, ParticipantRegistry registry)
    {
        var winner = match.Winner;

        // A null Winner sends the draw message.
        if (winner != null)
        {
            Send("UCA_CHAT_MATCH_WINNER", winner.DisplayName);
        }
        else
        {
            Send("UCA_CHAT_MATCH_DRAW");
        }
    }

    public static void MatchEnd() => Send("UCA_CHAT_MATCH_END");

    public static void MatchComplete() => Send("UCA_CHAT_MATCH_COMPLETE");

    public static void Celebration(UltimateCombatArena.Core.Endgame.CelebrationMode mode)
    {
        // The token is built from the enum member's name in upper case, so renaming a
        // CelebrationMode member changes which token is sent.
        Send("UCA_CHAT_CELEBRATION_" + mode.ToString().ToUpperInvariant());
    }

    public static void CeremonyEnd() => Send("UCA_CHAT_CEREMONY_END");

    public static void CageOpened(string name) => Send("UCA_CHAT_CAGE_OPENED", name);

    public static void NextDuels(UltimateCombatArena.Core.Rounds.RoundPairing pairing, ParticipantRegistry registry)
    {
        // Sends one message per pair, using the same id fallback as DuelResult.
        foreach (var pair in pairing.Pairs)
        {
            Send("UCA_CHAT_NEXT_DUEL",
                 registry.Get(pair.A)?.Core.DisplayName ?? pair.A.ToString(),
                 registry.Get(pair.B)?.Core.DisplayName ?? pair.B.ToString());
        }
    }

    public static void FarmDeath(MatchParticipant participant, int lives, bool eliminated)
    {
        // Elimination takes precedence over the lives check. When lives is zero or negative, the
        // FREE token is sent without any numbers.
        if (eliminated)
        {
            Send("UCA_CHAT_FARM_DEATH_OUT", participant.Core.DisplayName);

            return;
        }

        if (lives > 0)
        {
            // Passes both the lives argument and the participant's current Core.Lives, as separate
            // parameters.
            Send("UCA_CHAT_FARM_DEATH", participant.Core.DisplayName,
                 lives.ToString(System.Globalization.CultureInfo.InvariantCulture),
                 participant.Core.Lives.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        else
        {
            Send("UCA_CHAT_FARM_DEATH_FREE", participant.Core.DisplayName);
        }
    }

    public static void FarmDeathCompensation(MatchParticipant participant, long gold, long xp, int percent)
    {
        Send("UCA_CHAT_FARM_DEATH_COMPENSATION", participant.Core.DisplayName,
             gold.ToString(System.Globalization.CultureInfo.InvariantCulture),
             xp.ToString(System.Globalization.CultureInfo.InvariantCulture),
             percent.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    public static void FirstClear(MatchParticipant participant, int bonus)
    {
        Send("UCA_CHAT_FIRST_CLEAR", participant.Core.DisplayName,
             bonus.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    public static void ItemsRestored(string who) => Send("UCA_CHAT_ITEMS_RESTORED", who);

    public static void FarmDone(MatchParticipant participant) => Send("UCA_CHAT_FARM_DONE", participant.Core.DisplayName);

    public static void WaveClear(MatchParticipant participant, int wave, int waves, long gold)
    {
        // wave is zero-based and shown one-based: wave 0 of 5 is sent as "1" and "5".
        Send("UCA_CHAT_WAVE_CLEAR", participant.Core.DisplayName,
             (wave + 1).ToString(System.Globalization.CultureInfo.InvariantCulture),
             waves.ToString(System.Globalization.CultureInfo.InvariantCulture),
             gold.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    public static void FarmConsolation(MatchParticipant participant, long gold, double progress)
    {
        // progress is a fraction floored to a whole percent: 0.756 becomes 75. No clamping is
        // applied, so a value of 1.2 gives 120.
        Send("UCA_CHAT_FARM_CONSOLATION", participant.Core.DisplayName,
             gold.ToString(System.Globalization.CultureInfo.InvariantCulture),
             ((int)Math.Floor(progress * 100d)).ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    public static void Outsider(MatchParticipant participant, long support, long comeback, bool duels)
    {
        // The comeback amount is mentioned only when duels is true and comeback is positive.
        // Otherwise the NO_DUEL token carries the support amount alone.
        if (duels && comeback > 0)
        {
            Send("UCA_CHAT_OUTSIDER", participant.Core.DisplayName,
                 support.ToString(System.Globalization.CultureInfo.InvariantCulture),
                 comeback.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        else
        {
            Send("UCA_CHAT_OUTSIDER_NO_DUEL", participant.Core.DisplayName,
                 support.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
    }

    public static void Comeback(MatchParticipant participant, long gold)
    {
        Send("UCA_CHAT_COMEBACK", participant.Core.DisplayName,
             gold.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    public static void LegendaryWin(string winner, long onWinner, long onLoser, long bonus)
    {
        Send("UCA_CHAT_LEGENDARY_WIN", winner,
             onWinner.ToString(System.Globalization.CultureInfo.InvariantCulture),
             onLoser.ToString(System.Globalization.CultureInfo.InvariantCulture),
             bonus.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    public static void WaitingForPlayers(int embodied, int players, int timeoutSeconds)
    {
        Send("UCA_CHAT_WAITING_PLAYERS",
             embodied.ToString(System.Globalization.CultureInfo.InvariantCulture),
             players.ToString(System.Globalization.CultureInfo.InvariantCulture),
             timeoutSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    public static void LateJoin(string name) => Send("UCA_CHAT_LATE_JOIN", name);

    public static void Spectator(string name) => Send("UCA_CHAT_SPECTATOR", name);

    public static void SurvivorReplaced(string name, string banned, string replacement)
    {
        Send("UCA_CHAT_SURVIVOR_REPLACED", name, banned, replacement);
    }

    public static void SkillsReplaced(string name, string skills)
    {
        Send("UCA_CHAT_SKILLS_REPLACED", name, skills);
    }

    public static void Wave(int wave, int total)
    {
        // Same zero-based conversion as WaveClear: wave 2 of 4 is shown as "3" and "4".
        Send("UCA_CHAT_WAVE", (wave + 1).ToString(System.Globalization.CultureInfo.InvariantCulture),
             total.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    private static void Send(string token, params string[] args)
    {
        // Every announcement ends up here. The message carries the token and its already formatted
        // parameters, and the invariant culture keeps numbers the same whatever the host's locale.
        RoR2.Chat.SendBroadcastChat(new RoR2.Chat.SimpleChatMessage { baseToken = token, paramTokens = args });
    }
}

/// <summary>Who a summon or projectile belongs to, and who killed whom.</summary>
internal static class OwnershipService
{
    /// <summary>Owner chains may nest; this bounds how far they are followed.</summary>
    private const int MaxChain = 8;

    /// <summary>
    /// A static list for the life of the process. Resolvers are only ever added, never removed, and
    /// run in the order they were added.
    /// </summary>
    private static readonly List<Func<RoR2.CharacterMaster, RoR2.CharacterMaster?>> Resolvers = new();

    /// <summary>Third-party summons and projectiles register their owner here.</summary>
    public static void RegisterOwnerResolver(Func<RoR2.CharacterMaster, RoR2.CharacterMaster?> resolver) => Resolvers.Add(resolver);

    /// <summary>Follows owners up the chain to the topmost master.</summary>
    public static RoR2.CharacterMaster RootOwner(RoR2.CharacterMaster master)
    {
        var current = master;

        // Stops after MaxChain steps even when owners keep appearing. Player P owns drone D, which
        // owns turret T: starting from T gives P. A two-master loop A→B→A that starts at A takes
        // eight steps and ends back at A.
        for (int depth = 0; depth < MaxChain; depth++)
        {
            var owner = DirectOwner(current);

            // The !owner test uses Unity's overloaded bool, which also catches a master that was
            // destroyed but is still referenced. Comparing with current stops a master that
            // reports itself as its owner.
            if (owner == null || !owner || owner == current)
            {
                break;
            }

            current = owner;
        }

        return current;
    }

    /// <summary>Every master that answers to <paramref name="owner"/>, at any distance.</summary>
    public static List<RoR2.CharacterMaster> MinionsOf(RoR2.CharacterMaster owner)
    {
        var result = new List<RoR2.CharacterMaster>();

        // Scans every master in the game and walks each one's chain, so the cost grows with the
        // number of masters times the chain depth. The owner itself is excluded, and minions of
        // minions are included.
        foreach (var master in RoR2.CharacterMaster.readOnlyInstancesList)
        {
            if (master && master != owner && RootOwner(master) == owner)
            {
                result.Add(master);
            }
        }

        return result;
    }

    /// <summary>
    /// Teleports every living minion of <paramref name="owner"/> into a ring around
    /// <paramref name="ownerFoot"/>; returns how many were moved.
    /// </summary>
    public static int MoveMinionsTo(RoR2.CharacterMaster owner, UnityEngine.Vector3 ownerFoot)
    {
        var minions = MinionsOf(owner);
        int moved = 0;

        // The angle uses the index in the full list, bodiless minions included, so a skipped
        // minion leaves a gap in the ring. With four minions the angles are 0, 90, 180 and 270
        // degrees, at a radius of 3.5 units.
        for (int i = 0; i < minions.Count; i++)
        {
            var body = minions[i].GetBody();

            if (body == null || !body)
            {
                continue;
            }

            var angle = 2f * UnityEngine.Mathf.PI * i / UnityEngine.Mathf.Max(1, minions.Count);
            var flying = body.isFlying;
            // Flying bodies are placed 3 units up; the others 0.5 units up.
            var target = ownerFoot + new UnityEngine.Vector3(UnityEngine.Mathf.Cos(angle), 0f, UnityEngine.Mathf.Sin(angle)) * 3.5f
                       + new UnityEngine.Vector3(0f, flying ? 3f : 0.5f, 0f);

            RoR2.TeleportHelper.TeleportBody(new RoR2.TeleportHelper.TeleportBodyArgs
            {
                body = body,
                targetPosition = target,
                targetRotation = body.transform.rotation,
                forceOutOfVehicle = true,
            });

            // Counts only the bodies that were teleported, not the bodiless minions that were
            // skipped.
            moved++;
        }

        return moved;
    }

    /// <summary>Owner and arena of the character body on <paramref name="obj"/>; Unknown when there is none.</summary>
    public static UltimateCombatArena.Core.Ownership.EntityInfo Classify(UnityEngine.GameObject obj, UcaMatchController controller)
    {
        // A null or destroyed object, or one without a CharacterBody, gives Unknown.
        if (obj == null || !obj)
        {
            return UltimateCombatArena.Core.Ownership.EntityInfo.Unknown;
        }

        var body = obj.GetComponent<RoR2.CharacterBody>();

        return body && body != null
            ? Classify(body, controller)
            : UltimateCombatArena.Core.Ownership.EntityInfo.Unknown;
    }

    public static UltimateCombatArena.Core.Ownership.EntityInfo Classify(RoR2.CharacterBody body, UcaMatchController controller)
    {
        // A body with no live master gives Unknown.
        var master = body.master;

        if (master == null || !master)
        {
            return UltimateCombatArena.Core.Ownership.EntityInfo.Unknown;
        }

        // Where the body stands, from its core position. Only the participant and summon result
        // uses it.
        var arena = ArenaOf(body.corePosition);
        var runner = controller.Runner;

        // Checked before the owner chain, so a master the runner tracks is always a Monster. Its
        // arena comes from the runner, and it gets no owner and no owner arena.
        if (runner is not null && runner.TryGetArena(master, out var monsterArena))
        {
            return new UltimateCombatArena.Core.Ownership.EntityInfo(
                UltimateCombatArena.Core.Ownership.EntityKind.Monster, null, monsterArena, null);
        }

        var root = RootOwner(master);
        var owner = ParticipantOf(root, controller);

        if (owner == null)
        {
            return UltimateCombatArena.Core.Ownership.EntityInfo.Unknown;
        }

        // The owner's farming arena, or None when there is no registry or the participant is not
        // in it.
        var ownerArena = controller.Registry?.Get(owner.Value)?.Arena ?? ArenaId.None;

        // Participant when the master is its own root owner; Minion when the chain led to someone
        // else.
        return new UltimateCombatArena.Core.Ownership.EntityInfo(
            root == master ? UltimateCombatArena.Core.Ownership.EntityKind.Participant
                           : UltimateCombatArena.Core.Ownership.EntityKind.Minion,
            owner, arena, ownerArena);
    }

    /// <summary>Where a body stands: the arena gizmo first, then the shared pvp, then the hub.</summary>
    public static ArenaId ArenaOf(UnityEngine.Vector3 position)
    {
        // Order decides overlaps: a position inside both a gizmo and the shared pvp area counts as
        // the gizmo's arena. A position in none of the three gives None.
        var gizmo = ArenaWorld.FindContaining(position);

        if (gizmo != null)
        {
            return gizmo.Id;
        }

        if (ArenaWorld.IsInPvp(position))
        {
            return ArenaId.MainPvP;
        }

        return ArenaWorld.IsInHub(position) ? ArenaId.Hub : ArenaId.None;
    }

    public static ParticipantId? ParticipantOf(RoR2.CharacterMaster master, UcaMatchController controller)
    {
        // A null Registry or Duels makes that lookup count as no match, so this returns null when
        // no match or duel is running.
        var mine = controller.Registry?.ByMaster(master);

        if (mine != null)
        {
            return mine.Id;
        }

        // A duelist's stand-in is not a participant by itself (it has a master of its own).
        var a = controller.Duels?.A;
        var b = controller.Duels?.B;

        if (a?.StandIn == master)
        {
            return a.Participant.Id;
        }

        if (b?.StandIn == master)
        {
            return b.Participant.Id;
        }

        return null;
    }

    private static RoR2.CharacterMaster? DirectOwner(RoR2.CharacterMaster master)
    {
        // The game's own minion ownership always wins. Resolvers are consulted only when it gives
        // no live owner, and the first live, non-null answer is used.
        var vanilla = master.minionOwnership != null ? master.minionOwnership.ownerMaster : null;

        if (vanilla != null && vanilla)
        {
            return vanilla;
        }

        foreach (var resolver in Resolvers)
        {
            try
            {
                var owner = resolver(master);

                if (owner != null && owner)
                {
                    return owner;
                }
            }
            catch (Exception exception)
            {
                UltimateCombatArena.Diagnostics.Log.Warning("An ownership resolver failed: " + exception.Message);
            }
        }

        return null;
    }
}

/// <summary>Extension points for other mods.</summary>
public static class UcaApi
{
    /// <summary>
    /// For summons and projectiles the game does not model: a function returning the
    /// CharacterMaster that the object in hand belongs to, or null. Resolvers registered
    /// later run later; the game's own minion ownership is always read first.
    /// </summary>
    public static void RegisterOwnerResolver(Func<RoR2.CharacterMaster, RoR2.CharacterMaster?> resolver)
    {
        // Registration is permanent, because the service offers no way to remove a resolver.
        OwnershipService.RegisterOwnerResolver(resolver);
    }
}

/// <summary>Who is who in one match: the pure core holds the data, this adds the game-side facts.</summary>
internal sealed class MatchParticipant
{
    public MatchParticipant(UltimateCombatArena.Core.Players.Participant core, RoR2.CharacterMaster master)
    {
        Core = core;
        Master = master;
    }

    /// <summary>The data shared with the pure core (lives, arena, experience, kind).</summary>
    public UltimateCombatArena.Core.Players.Participant Core { get; }

    public UltimateCombatArena.Core.Players.ParticipantId Id => Core.Id;

    /// <summary>
    /// The participant's farming arena from the core record, not where the body currently stands;
    /// OwnershipService.ArenaOf gives that.
    /// </summary>
    public UltimateCombatArena.Core.Players.ArenaId Arena => Core.FarmingArena;

    public RoR2.CharacterMaster Master { get; }

    /// <summary>Open slot: no master, no body.</summary>
    public bool IsPhantom => Master == null;

    /// <summary>
    /// Both flags need a master, so a phantom slot is neither human nor bot, whatever Core.Kind
    /// says.
    /// </summary>
    public bool IsHuman => Master != null && Core.Kind == UltimateCombatArena.Core.Players.ParticipantKind.Human;

    public bool IsBot => Master != null && Core.Kind == UltimateCombatArena.Core.Players.ParticipantKind.Bot;

    public UltimateCombatArena.Core.Bots.BotPick? Bot { get; set; }

    /// <summary>Experience earned in the match.</summary>
    public ulong Experience { get; set; }

    /// <summary>Level bonus given in the match.</summary>
    public int LevelBonusGiven { get; set; }

    /// <summary>
    /// Null for a phantom and for a master that currently has no body.
    /// </summary>
    public RoR2.CharacterBody? Body => Master != null ? Master.GetBody() : null;

    public int ConnectionId
    {
        get
        {
            // Gives -1 when any link is missing: no master, no player controller (as with bots),
            // no network user, or no client connection.
            var network = Master != null && Master.playerCharacterMasterController != null
                ? Master.playerCharacterMasterController.networkUser : null;

            return network != null && network.connectionToClient != null ? network.connectionToClient.connectionId : -1;
        }
    }

    public override string ToString() => $"{Core} on {Arena}";
}
