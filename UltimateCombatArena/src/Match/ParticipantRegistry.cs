/*
 * Builds the match roster in a fixed order (players, then the bots passed in, then phantom slots
 * with no master). Each entry gets a 1-based id, a farming arena with the same number and the
 * starting lives. The id, arena and master lookups scan the list in order and return the first
 * match. The two teleports move a participant's body to its arena spawn or to a hub spawn picked
 * by list position. When the shared MinionsFollow flag is set, they also send the participant's
 * minions to the same spot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UltimateCombatArena.Arenas;
using UltimateCombatArena.Content;
using UltimateCombatArena.Core.Players;
using UnityEngine;

namespace UltimateCombatArena.Match;

/// <summary>The match's participants and owned body teleports.</summary>
internal sealed class ParticipantRegistry
{
    /// <summary>
    /// Static, so one setting covers every registry; both teleports read it on each call.
    /// </summary>
    public static bool MinionsFollow { get; set; } = true;

    private readonly List<MatchParticipant> _all = new();

    /// <summary>Participants of the current run: every player, the bots, then the padding dummies.</summary>
    public static ParticipantRegistry BuildFromRun(int phantomCount, int startingLives,
        IReadOnlyList<(CharacterMaster Master, string Name, Core.Bots.BotPick Tier)>? bots = null)
    {
        var registry = new ParticipantRegistry();
        // One counter runs through all three loops, so ids and arena slots stay consecutive: two
        // players and one bot get 1, 2 and 3, and the first phantom gets 4.
        var index = 0;
        foreach (var pc in PlayerCharacterMasterController.instances)
        {
            // Destroyed controllers and controllers without a master are skipped without using up
            // an index, so no gaps appear in the ids.
            if (!pc || !pc.master) continue;
            registry.Add(new Participant(new ParticipantId(index + 1), pc.GetDisplayName(), ParticipantKind.Human),
                pc.master, index + 1, startingLives);
            index++;
        }
        // Bots fight as full participants, one arena each.
        foreach (var (master, name, tier) in bots ?? System.Array.Empty<(CharacterMaster, string, Core.Bots.BotPick)>())
        {
            registry.Add(new Participant(new ParticipantId(index + 1), name, ParticipantKind.Bot), master, index + 1, startingLives);
            // Add has just appended this bot, so the last entry is the one that takes the tier.
            registry._all[^1].Bot = tier;
            index++;
        }
        for (var i = 0; i < phantomCount; i++)
        {
            // Phantoms are registered with a null master, so any code reading Master must allow
            // for null.
            registry.Add(new Participant(new ParticipantId(index + 1), $"Phantom {i + 1}", ParticipantKind.Bot),
                master: null!, index + 1, startingLives);
            index++;
        }
        Diagnostics.Log.Info("Participants: " + string.Join("; ", registry._all));
        return registry;
    }

    private void Add(Participant core, CharacterMaster master, int arenaSlot, int startingLives)
    {
        core.FarmingArena = ArenaId.ForFarming(arenaSlot);
        core.Lives = startingLives;
        _all.Add(new MatchParticipant(core, master));
    }

    public IReadOnlyList<MatchParticipant> All => _all;
    public int Count => _all.Count;

    public MatchParticipant? Get(ParticipantId id) => _all.FirstOrDefault(p => p.Id == id);
    /// <summary>
    /// Returns the first participant on that arena, or null if none is on it.
    /// </summary>
    public MatchParticipant? ByArena(ArenaId arena) => _all.FirstOrDefault(p => p.Arena == arena);
    /// <summary>
    /// Null or destroyed masters give null at once; otherwise the match is by reference, not by
    /// name.
    /// </summary>
    public MatchParticipant? ByMaster(CharacterMaster? master) =>
        !master ? null : _all.FirstOrDefault(p => ReferenceEquals(p.Master, master));

    public IEnumerable<MatchParticipant> Humans => _all.Where(p => p.IsHuman);
    /// <summary>People with a body spawned at their arena (humans and bots; phantoms have none).</summary>
    public IEnumerable<MatchParticipant> Embodied => _all.Where(p => !p.IsPhantom);
    public IEnumerable<MatchParticipant> Bots => _all.Where(p => p.IsBot);

    /// <summary>
    /// Puts a participant inside their arena (and their minions with them, when minions
    /// follow).
    /// </summary>
    public static bool TeleportToArena(MatchParticipant participant)
    {
        var body = participant.Body;
        var arena = ArenaWorld.Get(participant.Arena);
        // The Unity check catches a body that has been destroyed but is not yet C# null; in that
        // case nothing moves and false is returned.
        if (body is null || !body || arena is null) return false;

        var spot = arena.ToWorld(ArenaWorld.Template.ParticipantSpawn);
        // The body is placed half a unit above the spawn point, and the lambda tests whether a
        // position lies inside this arena's template bounds.
        BodyMover.Move(body, spot + Vector3.up * 0.5f, Quaternion.identity,
            p => arena.Contains(p, ArenaWorld.Template), participant.Arena.ToString());
        // The minions go where their owner goes.
        if (MinionsFollow) OwnershipService.MoveMinionsTo(participant.Master, spot);
        return true;
    }

    /// <summary>Puts a participant back in the hub.</summary>
    public bool TeleportToHub(MatchParticipant participant)
    {
        var body = participant.Body;
        if (body is null || !body || ArenaWorld.Hub is null) return false;
        // The hub spot is chosen by the participant's position in the list, so each participant
        // has its own hub slot.
        var spot = ArenaWorld.HubSpawn(_all.IndexOf(participant));
        var origin = ArenaWorld.Hub!.Origin;
        // Flattening the height keeps the facing level. If the spot is within 0.1 units of the
        // origin (squared length 0.01), LookRotation would get a near-zero vector, so identity is
        // used instead.
        var toOrigin = origin - spot;
        toOrigin.y = 0f;
        BodyMover.Move(body, spot + Vector3.up * 0.5f,
            toOrigin.sqrMagnitude > 0.01f ? Quaternion.LookRotation(toOrigin) : Quaternion.identity,
            ArenaWorld.IsInHub, "the hub");
        if (MinionsFollow) OwnershipService.MoveMinionsTo(participant.Master, spot);
        return true;
    }

    public int IndexOf(MatchParticipant participant) => _all.IndexOf(participant);
}
