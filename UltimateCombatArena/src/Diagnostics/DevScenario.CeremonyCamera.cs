/*
 * Holds the state of a development scenario and, here, checks the camera of the end-of-match
 * ceremony. Frames and void samples are recorded into _frames and _voids, and AnalyseCeremony then
 * reads them once. It first counts fades from the Dark value, then looks only at visible ceremony
 * frames for cuts, speed, acceleration and wall entry. It prints one summary line per phase and
 * judges the void samples against the probe count. Every frame, dark or not, is written to a CSV
 * file. Each verdict goes through Check, Fail or Line into the shared report.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using RoR2;
using UltimateCombatArena.Core.Bots;
using UltimateCombatArena.Core.Chests;
using UltimateCombatArena.Core.Match;
using UltimateCombatArena.Endgame;
using UltimateCombatArena.Match;
using UltimateCombatArena.Spawning;
using UnityEngine;

namespace UltimateCombatArena.Diagnostics
{
    internal sealed partial class DevScenario : MonoBehaviour
    {
        private readonly List<string> _errors = new List<string>();
        private readonly Dictionary<CharacterMaster, MonsterTrack> _tracks = new Dictionary<CharacterMaster, MonsterTrack>();
        private readonly List<(SpawnedMonster Spawn, long Reward)> _rewards = new List<(SpawnedMonster, long)>();
        private readonly HashSet<CharacterMaster> _killedByTest = new HashSet<CharacterMaster>();
        private readonly HashSet<CharacterMaster> _killedByPlayer = new HashSet<CharacterMaster>();
        private readonly Dictionary<MatchParticipant, int> _botKills = new Dictionary<MatchParticipant, int>();
        private bool _pass = true;
        private int _restoreDioBefore = -1;
        private readonly StringBuilder _report = new StringBuilder();

        private readonly List<CharacterMaster> _turrets = new List<CharacterMaster>();
        private readonly HashSet<CharacterMaster> _turretKills = new HashSet<CharacterMaster>();
        private readonly HashSet<CharacterMaster> _rewardedForPlayer = new HashSet<CharacterMaster>();
        private int _farmingBuyResultIndex = -1;
        private int _mpSerialSeen = -1;
        private int _mpReadySerial = -1;
        private readonly Dictionary<string, bool> _mpPlaces = new Dictionary<string, bool>();
        private float _mpRosterOpenFor = -1f;
        private static readonly string[] BotBodies = { "MercBody", "HuntressBody", "EngiBody" };
        private static readonly string[] LongMatchAwards = { "goldCollector", "damageOverlord", "healingMachine", "eliteHunter", "arenaDominator", "monsterSlayer", "ironWall", "speedDemon", "treasureHunter", "punchingBag" };
        private static readonly ChestType[] ShopOrder = { ChestType.Small, ChestType.Medium, ChestType.Large, ChestType.Equipment, ChestType.Lunar };
        private static readonly string[] KnownVanillaErrors = { "A connection has already been set as ready", "Failed to confine the cursor", "ActivityManager::CurrentSurvivor property unable to determine survivor", "There is already a player at that playerControllerId for this connection", "SteamworksLobbyDataGenerator.RebuildLobbyData" };
        private static readonly string[] SettingPages = { "General", "Timers", "Economy", "Waves", "Elites", "Chests", "Betting", "PvP", "Bots", "FarmingArena" };
        private static readonly string[] ExpectedPlaces = { "lobby round 0", "farming round 1", "lobby round 1", "duel" };

        /// <summary>
        /// True only for the ExclusiveArtifact and Scrap categories; every other drop category
        /// returns false.
        /// </summary>
        internal static bool IsArtifactOrScrap(DropCategory c)
        {
            return c == DropCategory.ExclusiveArtifact || c == DropCategory.Scrap;
        }

        /// <summary>
        /// A class rather than a struct, so one instance can be shared and its Done flag set in
        /// place by whoever holds it.
        /// </summary>
        private sealed class ShopCheck { public bool Done { get; set; } }

        /// <summary>
        /// Per-monster movement record keyed by CharacterMaster in _tracks; Last is the previous
        /// position that a next sample is compared with.
        /// </summary>
        private sealed class MonsterTrack
        {
            public MonsterTrack(string key, Vector3 start)
            {
                Key = key;
                Last = start;
            }

            public string Key { get; }
            public Vector3 Last { get; set; }
            /// <summary>
            /// Starts at float.MaxValue so it reads as no approach yet until a smaller distance is
            /// stored.
            /// </summary>
            public float Closest { get; set; } = float.MaxValue;
            public float MaxJump { get; set; }
            public bool LeftArena { get; set; }
        }

        /// <summary>
        /// One recorded frame of the final ceremony camera.
        /// </summary>
        private readonly struct CeremonyFrame
        {
            public CeremonyFrame(float time, float dt, Vector3 position, Quaternion rotation, float fov, float dark, MatchPhase phase, bool engaged, bool inWall)
            {
                Time = time;
                Dt = dt;
                Position = position;
                Rotation = rotation;
                Fov = fov;
                Dark = dark;
                Phase = phase;
                Engaged = engaged;
                InWall = inWall;
            }

            public float Time { get; }
            public float Dt { get; }
            public Vector3 Position { get; }
            public Quaternion Rotation { get; }
            public float Fov { get; }
            public float Dark { get; }
            public MatchPhase Phase { get; }
            public bool Engaged { get; }
            public bool InWall { get; }

            /// <summary>
            /// Uses the same 0.98 threshold that the fade count treats as full black, so a frame is
            /// either counted as black or is visible, never both.
            /// </summary>
            public bool Visible { get { return Dark < 0.98f; } }
        }

        /// <summary>
        /// One probe result that saw void; Share is the fraction of the view, reported times 100 as
        /// a percentage, and Local is printed as the camera position.
        /// </summary>
        private readonly struct VoidSample
        {
            public VoidSample(float time, MatchPhase phase, float share, string where, Vector3 local)
            {
                Time = time;
                Phase = phase;
                Share = share;
                Where = where;
                Local = local;
            }

            public float Time { get; }
            public MatchPhase Phase { get; }
            public float Share { get; }
            public string Where { get; }
            public Vector3 Local { get; }
        }

        private readonly List<CeremonyFrame> _frames = new List<CeremonyFrame>();
        private readonly List<VoidSample> _voids = new List<VoidSample>();

        private void AnalyseCeremony()
        {
            _recording = false;
            List<CeremonyFrame> frames = _frames;

            // The duration is the Time of the last frame, or 0 when no frame was recorded.
            Line(string.Format("telemetry: {0} frames over {1:0.0} s, {2} void probes",
                frames.Count, frames.Count <= 0 ? 0f : frames[frames.Count - 1].Time, _probes));

            // With fewer than 100 frames nothing else is judged and no CSV is written.
            if (frames.Count < 100)
            {
                Fail("telemetry: too few frames recorded");
                return;
            }

            // Fade: a full black that follows a release within 0.6 s is a flash, a longer one a held black. The biggest
            // measured step names the worst remaining edge.
            int held = 0;
            int flashes = 0;
            int jumps = 0;
            float biggest = 0f;
            string biggestWhere = string.Empty;
            // The hysteresis uses two thresholds: a frame goes black at 0.98 or more and is only
            // released below 0.9. A flicker between 0.9 and 0.98 therefore neither starts nor ends
            // a black.
            bool wasDark = frames[0].Dark >= 0.98f;
            // When recording starts visible, releasedAt is -100, so the first black counts as held
            // and never as a flash.
            float releasedAt = wasDark ? frames[0].Time : -100f;
            List<string> holds = new List<string>();

            for (int i = 1; i < frames.Count; i++)
            {
                float delta = Mathf.Abs(frames[i].Dark - frames[i - 1].Dark);
                // Frames that follow a gap of more than 0.1 s are left out of the step
                // measurement, so a darkness change spread over a stall does not look abrupt.
                if (frames[i].Dt <= 0.1f && delta > biggest)
                {
                    biggest = delta;
                    biggestWhere = string.Format("{0} at {1:0.00} s ({2:0.00} -> {3:0.00})", frames[i].Phase, frames[i].Time, frames[i - 1].Dark, frames[i].Dark);
                }

                if (frames[i].Dt <= 0.1f && delta > 0.2f)
                    jumps++;

                // Example: a release at 5.0 s followed by full black at 5.3 s gives 0.3 < 0.6 and
                // counts as a flash. Full black at 6.0 s counts as a held black instead.
                if (!wasDark && frames[i].Dark >= 0.98f)
                {
                    wasDark = true;
                    if (frames[i].Time - releasedAt < 0.6f)
                        flashes++;
                    else
                    {
                        held++;
                        holds.Add(string.Format("{0} {1:0.0} s", frames[i].Phase, frames[i].Time));
                    }
                }
                else if (wasDark && frames[i].Dark < 0.9f)
                {
                    wasDark = false;
                    releasedAt = frames[i].Time;
                }
            }

            // Exactly two held blacks and no flash pass; a third black or a missing one fails, and
            // the holds list names each one by phase and time.
            Check(held == 2 && flashes == 0,
                string.Format("the screen went black {0} times (expected 2: the end of the match and the return to the lobby: {1}), flashes {2}",
                    held, string.Join(", ", holds), flashes));
            Check(jumps == 0, string.Format("no abrupt fade: {0} frames changed the darkness by more than 0.2; the biggest step {1:0.00} ({2})", jumps, biggest, biggestWhere));

            // Only visible frames in a ceremony phase are used for speed, acceleration, walls and
            // the phase summary.
            List<CeremonyFrame> ceremony = frames.Where(x => x.Visible && PhaseRules.IsCeremony(x.Phase)).ToList();

            // Cuts: a move far faster than the camera can do, between two visible frames of the ceremony.
            int cuts = 0;
            string lastCut = string.Empty;
            for (int i = 1; i < frames.Count; i++)
            {
                // Both frames of a pair must be visible, and the later one must be in a ceremony
                // phase, so a move hidden behind full black is never a cut.
                if (!frames[i - 1].Visible || !frames[i].Visible || !PhaseRules.IsCeremony(frames[i].Phase))
                    continue;
                // Flooring dt at 0.0001 s avoids a division by zero on a duplicated timestamp.
                float dt = Mathf.Max(frames[i].Dt, 0.0001f);
                float step = Vector3.Distance(frames[i - 1].Position, frames[i].Position);
                float turn = Quaternion.Angle(frames[i - 1].Rotation, frames[i].Rotation);
                // Example: a 2 m step in 1/60 s is 120 m/s, which is over 1.5 m and over 30 m/s,
                // so it counts as a cut. A rotation counts when the angle exceeds KillAtSecond and
                // its rate exceeds 360 °/s.
                if ((step > 1.5f && step / dt > 30f) || (turn > KillAtSecond && turn / dt > 360f))
                {
                    cuts++;
                    // Each cut overwrites lastCut, so after the loop it holds the latest cut,
                    // which the message labels as last.
                    lastCut = string.Format("{0} at {1:0.00} s ({2:0.0} m, {3:0}°)", frames[i].Phase, frames[i].Time, step, turn);
                }
            }

            // Speed and acceleration, measured over the quarter second before each frame and the quarter second before that.
            float biggestSpeed = 0f;
            float biggestTurn = 0f;
            float biggestAccel = 0f;
            float biggestTurnAccel = 0f;
            string speedAt = string.Empty;
            string turnAt = string.Empty;
            string accelAt = string.Empty;
            string turnAccelAt = string.Empty;
            int a = 0;
            int b = 0;
            for (int i = 0; i < ceremony.Count; i++)
            {
                // a only moves forward, to the first frame no more than 0.25 s before frame i. b
                // trails a in the same way, so the two windows are adjacent and the scan stays
                // linear.
                while (a < i && ceremony[i].Time - ceremony[a].Time > 0.25f)
                    a++;
                while (b < a && ceremony[a].Time - ceremony[b].Time > 0.25f)
                    b++;

                float span = ceremony[i].Time - ceremony[a].Time;
                float before = ceremony[a].Time - ceremony[b].Time;
                // If a frame gap pushes a all the way to i, span is 0 and the frame is skipped. In
                // practice span lies between 0.2 and 0.25 s.
                if (span < 0.2f || span > 0.4f)
                    continue;

                // Speed is the straight-line distance across the window divided by its length, so
                // back-and-forth jitter inside the window cancels out.
                Vector3 velocity = (ceremony[i].Position - ceremony[a].Position) / span;
                float turn = Quaternion.Angle(ceremony[a].Rotation, ceremony[i].Rotation) / span;
                if (velocity.magnitude > biggestSpeed)
                {
                    biggestSpeed = velocity.magnitude;
                    speedAt = string.Format("{0} {1:0.0} s", ceremony[i].Phase, ceremony[i].Time);
                }
                if (turn > biggestTurn)
                {
                    biggestTurn = turn;
                    turnAt = string.Format("{0} {1:0.0} s", ceremony[i].Phase, ceremony[i].Time);
                }

                if (before < 0.2f || before > 0.4f)
                    continue;

                Vector3 earlierVelocity = (ceremony[a].Position - ceremony[b].Position) / before;
                float earlierTurn = Quaternion.Angle(ceremony[b].Rotation, ceremony[a].Rotation) / before;
                // Acceleration is the change in velocity between the two windows divided by their
                // mean length. Example: 10 m/s now and 4 m/s before, in the same direction, with
                // both spans 0.25 s, gives 6 / 0.25 = 24 m/s², just under the limit of 25.
                float accel = (velocity - earlierVelocity).magnitude / ((span + before) / 2f);
                float turnAccel = Mathf.Abs(turn - earlierTurn) / ((span + before) / 2f);
                if (accel > biggestAccel)
                {
                    biggestAccel = accel;
                    accelAt = string.Format("{0} {1:0.0} s", ceremony[i].Phase, ceremony[i].Time);
                }
                if (turnAccel > biggestTurnAccel)
                {
                    biggestTurnAccel = turnAccel;
                    turnAccelAt = string.Format("{0} {1:0.0} s", ceremony[i].Phase, ceremony[i].Time);
                }
            }

            // A frame inside a wall only counts while Engaged is set or during the Celebration phase.
            List<CeremonyFrame> inWall = ceremony.Where(x => x.InWall && (x.Engaged || x.Phase == MatchPhase.Celebration)).ToList();
            Check(cuts == 0, string.Format("no camera cuts while the dungeon is visible: {0} {1}", cuts, cuts > 0 ? "(last: " + lastCut + ")" : string.Empty));
            Check(biggestSpeed <= 12f && biggestTurn <= 90f,
                string.Format("camera speed at most {0:0.0} m/s ({1}, limit 12), turn at most {2:0} °/s ({3}, limit 90)",
                    biggestSpeed, speedAt, biggestTurn, turnAt));
            Check(biggestAccel <= 25f && biggestTurnAccel <= 300f,
                string.Format("camera acceleration at most {0:0.0} m/s² ({1}, limit 25), turn acceleration {2:0} °/s² ({3}, limit 300)",
                    biggestAccel, accelAt, biggestTurnAccel, turnAccelAt));

            // The walls: where the camera stood inside them, relative to the dungeon.
            Check(inWall.Count == 0, string.Format("the camera never enters the dungeon's walls: {0} frames inside{1}",
                inWall.Count, inWall.Count > 0 ? string.Format(" (first {0} {1:0.0} s at {2})", inWall[0].Phase, inWall[0].Time, inWall[0].Position - DungeonWorld.Origin) : string.Empty));

            // Summary per phase, so the report shows what the camera was doing in each of them.
            foreach (IGrouping<MatchPhase, CeremonyFrame> run in ceremony.GroupBy(x => x.Phase))
            {
                List<CeremonyFrame> sample = run.ToList();
                float path = 0f;
                float turned = 0f;
                for (int i = 1; i < sample.Count; i++)
                {
                    // Path and turn are summed over consecutive frames of the group, so a jump
                    // between two separate stretches of the same phase is included.
                    path += Vector3.Distance(sample[i - 1].Position, sample[i].Position);
                    turned += Quaternion.Angle(sample[i - 1].Rotation, sample[i].Rotation);
                }

                Line(string.Format("  {0}: {1:0.0} s seen, camera path {2:0} m, turned {3:0}°, fov {4:0}-{5:0}",
                    run.Key, sample[sample.Count - 1].Time - sample[0].Time, path, turned, sample.Min(x => x.Fov), sample.Max(x => x.Fov)));
            }

            // The holes: the sharpest void samples, with the number of probes so an empty result can be trusted.
            float worstHole = _voids.Count == 0 ? 0f : _voids.Max(v => v.Share);
            // At least 20 probes are required, so too few probes fail the check instead of passing
            // with no holes. A share of 0.002 is 0.2% of the view, and the five worst samples are
            // appended to the message.
            Check(_probes >= 20 && worstHole < 0.002f,
                string.Format("no holes into the void: {0} of {1} probes saw some, the worst {2:0.00}% of the view", _voids.Count, _probes, worstHole * 100f)
                + string.Concat(_voids.OrderByDescending(v => v.Share).Take(5).Select(v => string.Format("; {0} {1:0.0} s {2:0.00}% {3} (camera {4})", v.Phase, v.Time, v.Share * 100f, v.Where, v.Local))));

            // The raw frames, so a failure can be looked at.
            System.Text.StringBuilder csv = new System.Text.StringBuilder("time,dt,phase,engaged,dark,x,y,z,yaw,pitch,fov,inWall\n");
            Vector3 origin = DungeonWorld.Origin;
            foreach (CeremonyFrame frame in frames)
            {
                Vector3 angles = frame.Rotation.eulerAngles;
                Vector3 p = frame.Position - origin;
                // InvariantCulture keeps a decimal point in every number, because a comma decimal
                // would split the CSV columns. Yaw is the Euler y angle and pitch the Euler x
                // angle.
                csv.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "{0:0.000},{1:0.0000},{2},{3},{4:0.000},{5:0.00},{6:0.00},{7:0.00},{8:0.0},{9:0.0},{10:0.0},{11}",
                    frame.Time, frame.Dt, frame.Phase, frame.Engaged ? 1 : 0, frame.Dark, p.x, p.y, p.z, angles.y, angles.x, frame.Fov, frame.InWall ? 1 : 0));
            }

            // Any failure to create the folder or write the file is only reported as a line; it
            // does not change the pass or fail result.
            try
            {
                string folder = System.IO.Path.Combine(BepInEx.Paths.BepInExRootPath, "UCA-screens");
                System.IO.Directory.CreateDirectory(folder);
                System.IO.File.WriteAllText(System.IO.Path.Combine(folder, "ceremony-telemetry.csv"), csv.ToString());
            }
            catch (System.Exception error)
            {
                Line("telemetry: the CSV was not written: " + error.Message);
            }
        }

        /// <summary>
        /// A class with public fields, so one sample can be kept and its counters and lists updated
        /// in place.
        /// </summary>
        private sealed class FarmSample
        {
            public int OnOwnArena;
            public int Samples;
            public readonly List<float> Distances = new List<float>();
            public readonly List<float> FightDistances = new List<float>();
            public readonly Dictionary<Tactic, int> Tactics = new Dictionary<Tactic, int>();
        }
    }
}
