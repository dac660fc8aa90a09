/*
 * Holds each client's copy of the end-of-match ceremony and reports back to the server. Apply
 * decodes a ceremony message into the outcome, award plan and masters map, rebuilds the phase
 * timings from local settings, builds the dungeon and answers with a ready message. ApplyEvent and
 * FailLocally then adjust the cage and failure flags. Every change is announced through Changed.
 * PhaseClock turns the last phase update from ClientMatchState into a fraction and an elapsed
 * time, and CeremonyView is the shape a screen fills from these values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UltimateCombatArena.Core.Endgame.Awards;
using UltimateCombatArena.Core.Endgame.Ceremony;
using UltimateCombatArena.Core.Match;
using UltimateCombatArena.Core.Players;
using UltimateCombatArena.Diagnostics;
using UltimateCombatArena.Networking;

namespace UltimateCombatArena.Endgame
{
    /// <summary>
    /// The finished match, as one machine.
    /// </summary>
    internal sealed class CeremonyView
    {
        public MatchPhase Phase;
        /// <summary>0..1 through the phase whose time the server announced.</summary>
        public double Fraction;
        /// <summary>Seconds since the phase began.</summary>
        public double Elapsed;
        public double? Duration;

        // The running beat, when the ceremony is on its own: which beat this instant is in, which
        // award, and how far into it.
        public IntroBeat Intro;
        /// <summary>
        /// Starts at -1, which no list position can be, until a beat sets it.
        /// </summary>
        public int AwardIndex = -1;
        public AwardBeat Award;
        public ChampionBeat Champion;
        public PodiumBeat Podium;
        public double BeatProgress;

        public int PlacesRevealed;
        public bool Cinematic;
        public bool Running;
        public float Fade;
    }

    internal static class CeremonyClient
    {
        public static CeremonyOutcome Outcome { get; private set; }
        public static int Serial { get; private set; }
        public static IReadOnlyList<PlannedAward> Plan { get; private set; } = Array.Empty<PlannedAward>();
        public static IReadOnlyDictionary<ParticipantId, uint> Masters { get; private set; } =
            new Dictionary<ParticipantId, uint>();

        /// <summary>The server's phase durations, adopted as received.</summary>
        public static PhaseTimings Timings { get; private set; } = new PhaseTimings();

        /// <summary>True once the dungeon failed to build; the plain results stay up.</summary>
        public static bool Failed { get; private set; }
        /// <summary>True once the server reported the support cage open.</summary>
        public static bool CageOpened { get; private set; }
        /// <summary>
        /// Taken from unscaled time, so pausing or time scaling does not shift the recorded
        /// opening.
        /// </summary>
        public static float CageOpenedAt { get; private set; }

        public static event Action Changed;

        /// <summary>Every ceremony offer received.</summary>
        public static int Received { get; private set; }

        internal static void Apply(CeremonyMessage msg)
        {
            Received++;
            CeremonyOutcome outcome = CeremonyCodec.Decode(msg.Parts);
            // A null decode marks the ceremony failed but leaves the previous outcome, serial and
            // plan in place.
            if (outcome == null)
            {
                Log.Error($"[Client] Ceremony {msg.Serial}: the results could not be read; the plain results are shown.");
                Failed = true;
                // Answered anyway, so the server does not keep waiting for this client.
                UcaClient.Send(ClientRequestType.CeremonyReady, msg.Serial.ToString(CultureInfo.InvariantCulture) + ":0");
                Changed?.Invoke();
                return;
            }

            Outcome = outcome;
            Serial = msg.Serial;
            Plan = AwardSelection.Decode(msg.Plan);
            Dictionary<ParticipantId, uint> masters = new Dictionary<ParticipantId, uint>();
            foreach (KeyValuePair<int, uint> kv in msg.Masters) masters[new ParticipantId(kv.Key)] = kv.Value;
            Masters = masters;
            // Flags left over from an earlier ceremony are cleared before this one is built.
            Failed = false;
            CageOpened = false;
            // The timeline is a pure value: the beat boundaries here are the ones the server ran.
            PhaseTimings timings = new PhaseTimings();
            CeremonyTimeline.ApplyFor(timings, CeremonySettings.From(ClientSettings.Store), outcome);
            Timings = timings;

            bool built;
            // A false Build still counts as ready when DungeonWorld already holds this outcome's
            // serial, for example when the same ceremony arrives twice. Any exception counts as
            // not built.
            try { built = DungeonWorld.Build(outcome, new Vector3(msg.OriginX, msg.OriginY, msg.OriginZ), ClientSettings.Store)
                         || DungeonWorld.Serial == outcome.Serial; }
            catch (Exception ex) { Log.Error($"[Client] The dungeon could not be built: {ex}"); built = false; }
            Failed = !built;

            // The reply is the serial alone when the dungeon is ready and the serial plus ":0"
            // otherwise, for example "7" or "7:0" for serial 7. This is the same form the decode
            // failure sends.
            Log.Info($"[Client] Ceremony {msg.Serial}: {outcome.Entrants.Count} real players, {outcome.Presented.Count} awards, " +
                     $"cage {outcome.Cage}; dungeon {(built ? "ready" : "FAILED")}.");
            // Tells the server whether the dungeon is ready here.
            UcaClient.Send(ClientRequestType.CeremonyReady, msg.Serial.ToString(CultureInfo.InvariantCulture) + (built ? string.Empty : ":0"));
            Changed?.Invoke();
        }

        internal static void ApplyEvent(CeremonyEventMessage msg)
        {
            switch ((CeremonyEventKind)msg.Kind)
            {
                case CeremonyEventKind.CageOpened:
                    // Only the first opening is timed; a repeated event keeps the earlier
                    // timestamp. Event kinds not listed here still raise Changed.
                    if (!CageOpened) { CageOpened = true; CageOpenedAt = Time.unscaledTime; }
                    break;
                case CeremonyEventKind.Failed:
                    Failed = true;
                    Log.Warning("[Client] The host could not run the ceremony in the dungeon: plain results.");
                    break;
            }
            Changed?.Invoke();
        }

        /// <summary>The dungeon failed to build here; the screen falls back to the plain results.</summary>
        internal static void FailLocally()
        {
            // Changed is raised only on the change of state, so repeated local failures notify
            // once.
            if (!Failed)
            {
                Failed = true;
                Changed?.Invoke();
            }
        }

        /// <summary>
        /// Where the phase clock is, and the server's announced duration of the phase behind it.
        /// </summary>
        public static (double Fraction, double Elapsed, double? Duration) PhaseClock()
        {
            MatchPhase phase = ClientMatchState.Phase;
            double? announced = Timings.DurationOf(phase);
            // Seconds since the last phase update arrived, on the unscaled clock.
            double since = Time.unscaledTime - ClientMatchState.ReceivedAt;
            // A phase with no announced duration, or with a negative remaining time, is reported
            // as done: fraction 1 plus the elapsed time since the update.
            if (announced == null || ClientMatchState.Remaining < 0f)
                return (1.0, since, null);
            // Counts the server's remaining time down locally: 6 s remaining on arrival and 2 s
            // since gives 4 s left. If Fraction then returns 0.6 for a 10 s phase, Elapsed is 6 s.
            double remaining = ClientMatchState.Remaining - since;
            double fraction = CeremonyBeats.Fraction(announced.Value, remaining);
            return (fraction, fraction * announced.Value, announced);
        }

        public static void Reset()
        {
            // Restores the empty values the properties start with; Received and CageOpenedAt keep
            // their last values.
            Outcome = null;
            Serial = 0;
            Plan = Array.Empty<PlannedAward>();
            Masters = new Dictionary<ParticipantId, uint>();
            Timings = new PhaseTimings();
            Failed = false;
            CageOpened = false;
        }
    }
}
