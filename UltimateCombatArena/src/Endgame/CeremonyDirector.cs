/*
 * Plays the end-of-match ceremony on this client, frame by frame, from the outcome and phase clock
 * that CeremonyClient publishes. Update checks each frame whether a ceremony should be showing. It
 * calls Begin when a new ceremony serial appears, Stop when the ceremony ends, and otherwise
 * Direct. Direct's branch for the current MatchPhase builds a lighting Pose, a camera Shot and a
 * map of platform highlights. Apply, Atmosphere, Music and UpdateCamera then push those into the
 * dungeon scene, the fog, the music override and the ceremony camera. Sounds and particle bursts
 * are keyed by strings in sets that Begin clears, so each plays at most once per ceremony. An
 * exception inside Direct marks the ceremony failed locally, and Stop removes every light, model,
 * sound and camera hold the director owns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UltimateCombatArena.Content;
using UltimateCombatArena.Core.Configuration;
using UltimateCombatArena.Core.Match;
using UltimateCombatArena.Diagnostics;
using UltimateCombatArena.Core.Arenas;
using UltimateCombatArena.Core.Endgame;
using UltimateCombatArena.Core.Endgame.Awards;
using UltimateCombatArena.Core.Endgame.Ceremony;
using UltimateCombatArena.Core.Endgame.Ranking;
using UltimateCombatArena.Core.Players;
using UltimateCombatArena.Core.Visuals;
using UltimateCombatArena.GameModes;
using UltimateCombatArena.Networking;
using UnityEngine;
using UnityEngine.Networking;

namespace UltimateCombatArena.Endgame;

/// <summary>
/// Directs the award ceremony while it is on screen and stops every theatrical system
/// when it leaves, so the lights, the figures and the prizes never leak into the
/// ordinary game.
///
/// The director holds no outcome of its own: it reads <see cref="CeremonyClient"/> and
/// renders the phase the server said it is in. When the director fails, the ceremony is
/// declared failed on this machine and the plain results are shown instead.
/// </summary>
internal sealed class CeremonyDirector : UnityEngine.MonoBehaviour
{
    /// <summary>The phase the presentation is in right now, for the cut-scene panel.</summary>
    public static CeremonyView View { get; } = new();

    /// <summary>The last ceremony cue that played.</summary>
    public static string LastCue { get; private set; } = string.Empty;

    /// <summary>
    /// The single director. Install creates it only once, and the static properties read through
    /// it, reporting false while it is null.
    /// </summary>
    private static CeremonyDirector? _instance;

    /// <summary>
    /// Entered lazily by Atmosphere on the first active frame and left by Stop.
    /// </summary>
    private readonly DungeonAtmosphere _atmosphere = new();

    /// <summary>
    /// Character models whose invisibilityCount this director has raised by one. Only the key's
    /// presence matters; the stored value is always true. SetHidden and ShowAllModels use it to
    /// undo exactly the increments made here and no others.
    /// </summary>
    private readonly Dictionary<CharacterModel, bool> _hidden = new Dictionary<CharacterModel, bool>();
    /// <summary>
    /// Entrants already revealed by the introduction, so each gets one appearance burst and
    /// HideModels does not hide them again.
    /// </summary>
    private readonly HashSet<ParticipantId> _appeared = new HashSet<ParticipantId>();
    /// <summary>
    /// Award icon textures, cached by award id and built on first request by IconFor. Stop does not
    /// clear them, so they last for the director's lifetime.
    /// </summary>
    private readonly Dictionary<string, UnityEngine.Texture2D> _icons = new Dictionary<string, UnityEngine.Texture2D>();
    /// <summary>
    /// Trophy models of the award now being presented, one per winner. _flyingFor is that award's
    /// index, or -1 when none exist, so a change of index rebuilds the set.
    /// </summary>
    private readonly List<(UnityEngine.GameObject Model, ParticipantId Winner)> _flying = new List<(UnityEngine.GameObject Model, ParticipantId Winner)>();
    private int _flyingFor = -1;

    /// <summary>
    /// Backing field for the lazily created _camera property.
    /// </summary>
    private CeremonyCamera? _cameraComponent;
    /// <summary>
    /// The grand trophy above the champion, created by Relic and destroyed by Relic or Stop.
    /// </summary>
    private UnityEngine.GameObject? _relic;
    /// <summary>
    /// The golden line from the north door to the champion, created once by Stream and only
    /// disabled between uses.
    /// </summary>
    private UnityEngine.LineRenderer? _stream;
    /// <summary>
    /// The point light in front of the rising champion, created once by ChampionKeyLight.
    /// </summary>
    private UnityEngine.Light? _championLight;
    /// <summary>
    /// The object carrying the MusicTrackOverride. _musicTrack is its asset path, or empty when
    /// there is none, and SetMusic compares against it to avoid reloading the same track.
    /// </summary>
    private UnityEngine.GameObject? _music;
    private string _musicTrack = string.Empty;
    /// <summary>
    /// The phase rendered in the previous frame. Stop reads it to let the ending theme run on after
    /// a ReturnToLobby phase, then resets it to Lobby.
    /// </summary>
    private MatchPhase _lastPhase;
    /// <summary>
    /// Whether Begin has run for the ceremony whose serial is in _serial. A different serial in the
    /// outcome restarts the director.
    /// </summary>
    private bool _running;
    private int _serial;

    /// <summary>
    /// Id of the shot the camera follows. -1 means none, so the next shot is either a hard cut or
    /// starts from the player's own view.
    /// </summary>
    private int _shot = -1;
    /// <summary>
    /// Smoothed camera state: position, aim as yaw (x) and pitch (y) in degrees, and the SmoothDamp
    /// velocities for each. These persist across frames.
    /// </summary>
    private UnityEngine.Vector3 _camPos;
    private UnityEngine.Vector2 _camAim;
    private UnityEngine.Vector2 _aimVel;
    private UnityEngine.Vector3 _camVel;
    private float _camFov = 60.0f;
    private float _fovVel;

    /// <summary>A shot is entered by a real flight, not glided into.</summary>
    private bool _inFlight;
    /// <summary>
    /// Elapsed time and total length of the current flight, in unscaled seconds.
    /// </summary>
    private float _flightTime;
    private float _flightDuration;
    /// <summary>The apex of the arc: a climb scaled to the distance being flown.</summary>
    private float _flightLift;
    /// <summary>
    /// Camera position, aim and field of view when the current flight began. The flight
    /// interpolates from these to the new shot.
    /// </summary>
    private UnityEngine.Vector3 _flightFromPos;
    private UnityEngine.Vector2 _flightFromAim;
    private float _flightFromFov = 60.0f;
    /// <summary>
    /// Unscaled time at which the final orbit's clock reads zero. It is -1 until the orbit first
    /// runs, and reset whenever the phase is before Celebration.
    /// </summary>
    private float _orbitStart = -1f;

    /// <summary>
    /// Shake strength, set by a few cues and decayed in UpdateCamera at 2.2 per second.
    /// </summary>
    private float _shake;
    /// <summary>
    /// _failedOnce keeps the error log to one entry per ceremony. _cageSized makes SizeCage scale
    /// the cage only once. Begin clears both.
    /// </summary>
    private bool _failedOnce;
    private bool _cageSized;

    /// <summary>
    /// Keys of cues already consumed, played or skipped, and keys of bursts already emitted. Begin
    /// clears both, so every cue and burst can fire again in the next ceremony.
    /// </summary>
    private readonly HashSet<string> _played = new HashSet<string>();
    private readonly HashSet<string> _bursts = new HashSet<string>();

    /// <summary>
    /// Colours for first, second and third place and for the caged prisoner. Gold also marks award
    /// winners and the champion.
    /// </summary>
    private static readonly UnityEngine.Color Gold = new UnityEngine.Color(1f, 0.8f, 0.35f);
    private static readonly UnityEngine.Color Silver = new UnityEngine.Color(0.78f, 0.84f, 0.95f);
    private static readonly UnityEngine.Color Bronze = new UnityEngine.Color(0.90f, 0.52f, 0.25f);
    private static readonly UnityEngine.Color Shame = new UnityEngine.Color(1f, 0.20f, 0.15f);

    /// <summary>Smoothing time of the camera's position and field of view.</summary>
    private const float FollowSeconds = 0.35f;
    /// <summary>Smoothing time of the camera's aim.</summary>
    private const float TurnSeconds = 0.3f;
    /// <summary>
    /// Nominal camera speeds, in world units and degrees per second. They size a flight's duration
    /// from its distance and its turn.
    /// </summary>
    private const float FlightMaxSpeed = 9f;
    private const float FlightMaxTurn = 65f;
    /// <summary>How long the camera takes to hand control back to the game.</summary>
    private const float ReleaseSeconds = 3.6f;
    /// <summary>How long the introduction takes to fade in from black.</summary>
    private const float IntroFadeInSeconds = 2.2f;

    /// <summary>
    /// Counts of sounds played, shots entered and flights started. They only ever increase.
    /// </summary>
    public static int Cues { get; private set; }
    public static int Shots { get; private set; }
    public static int Flights { get; private set; }

    /// <summary>Whether the ceremony is driving the camera right now.</summary>
    public static bool CameraEngaged => _instance != null && _instance._camera.Engaged;

    /// <summary>Whether the dungeon's darkness is in force.</summary>
    public static bool AtmosphereActive =>
        _instance != null && _instance._atmosphere.Active;

    /// <summary>
    /// Adds the director to the given host the first time it is called. Later calls are ignored,
    /// whatever host they pass.
    /// </summary>
    public static void Install(UnityEngine.GameObject host)
    {
        if (_instance == null)
        {
            _instance = host.AddComponent<CeremonyDirector>();
        }
    }

    /// <summary>
    /// Creates the CeremonyCamera on first use. The Unity truthiness test also treats a destroyed
    /// component as missing and adds a new one. Stop uses this property, so even OnDisable can
    /// create it.
    /// </summary>
    private CeremonyCamera _camera => _cameraComponent
        ? _cameraComponent
        : _cameraComponent = gameObject.AddComponent<CeremonyCamera>();

    /// <summary>
    /// The body of an entrant, found through the network id of its master. The server
    /// sends the master's network id, because the GameObject differs per client.
    /// </summary>
    public static CharacterBody? BodyOf(ParticipantId id)
    {
        // Returns null when the client has no master id for the entrant, or when that id is 0.
        if (!CeremonyClient.Masters.TryGetValue(id, out uint netId) || netId == 0)
        {
            return null;
        }

        // Walks network object to CharacterMaster to CharacterBody. Each step uses Unity's
        // overloaded null test, so a destroyed object at any step ends in null.
        GameObject? obj = Util.FindNetworkObject(new NetworkInstanceId(netId));
        CharacterMaster? master = obj && obj != null ? obj.GetComponent<CharacterMaster>() : null;
        CharacterBody? body = master != null && master ? master.GetBody() : null;
        return body != null && body ? body : null;
    }

    /// <summary>
    /// Disabling the component tears the ceremony down, as if it had ended.
    /// </summary>
    private void OnDisable() => Stop();

    /// <summary>
    /// Runs every frame. It decides whether a ceremony should be on screen, starts or restarts it,
    /// renders the current phase, and turns any exception into a local failure.
    /// </summary>
    private void Update()
    {
        CeremonyOutcome? outcome = CeremonyClient.Outcome;
        DungeonScene? scene = DungeonWorld.Scene;
        MatchPhase phase = ClientMatchState.Phase;
        // The panel reads the phase even when nothing is running.
        View.Phase = phase;

        // Every condition must hold. The serial comparison ensures the dungeon scene was built for
        // the same ceremony as the outcome, so an old scene is never staged with new results.
        bool active = UcaMode.IsActive
            && ClientMatchState.HasState
            && PhaseRules.IsCeremony(phase)
            && outcome != null
            && !CeremonyClient.Failed
            && scene != null && scene
            && DungeonWorld.Serial == outcome.Serial;

        // When inactive, the panel is reset to a non-running, non-cinematic, unfaded state, even
        // if nothing was running.
        if (!active)
        {
            if (_running)
            {
                Stop();
            }

            View.Running = false;
            View.Cinematic = false;
            View.Fade = 0;
            return;
        }

        // Any start, or any change of ceremony serial, goes through Begin. Outcome is known not to
        // be null here, because active required it.
        if (!_running || _serial != outcome!.Serial)
        {
            Begin(outcome);
        }

        // Recorded before Direct, so a Stop caused by a failure, or by the next inactive frame,
        // knows which phase was last rendered.
        _lastPhase = phase;

        try
        {
            Direct(outcome!, scene!, phase);
        }
        catch (Exception e)
        {
            if (!_failedOnce)
            {
                _failedOnce = true;
                Log.Error($"[Ceremony] The director failed, plain results are shown on this machine: {e}");
            }

            // Once FailLocally is set, CeremonyClient.Failed keeps active false in later frames,
            // so the director stays stopped and the plain results take over.
            CeremonyClient.FailLocally();
            Stop();
        }
    }

    /// <summary>
    /// Starts a ceremony from a clean slate. Stop removes anything left from an earlier one, then
    /// the shot, orbit, cue, burst, appearance, failure and cage state is reset for the new serial.
    /// </summary>
    private void Begin(CeremonyOutcome outcome)
    {
        Stop();
        _running = true;
        _serial = outcome.Serial;
        _shot = -1;
        _orbitStart = -1f;
        _played.Clear();
        _bursts.Clear();
        _appeared.Clear();
        _failedOnce = false;
        _cageSized = false;
        View.Running = true;
        Log.Info($"[Ceremony] Director started for ceremony {outcome.Serial}.");
    }

    /// <summary>
    /// Undoes everything the director changed. It hands the camera back over 0.6 s, leaves the
    /// atmosphere, restores hidden models, destroys the trophies, relic, stream and light, and ends
    /// the music. It can run when nothing is running.
    /// </summary>
    private void Stop()
    {
        // Only after the ReturnToLobby phase is the current music object given an eight-second delayed
        // destroy. Dropping the reference and the track here keeps the SetMusic(null) below from
        // cutting it off.
        if (_lastPhase == MatchPhase.ReturnToLobby && _music != null)
        {
            // Let the ending theme finish rather than cutting it.
            UnityEngine.Object.Destroy(_music, 8f);
            _music = null;
            _musicTrack = string.Empty;
        }

        // Reset here so a later Stop does not treat an old ReturnToLobby phase as current.
        _lastPhase = MatchPhase.Lobby;
        _camera.Release(0.6f);
        _atmosphere.Exit();
        ShowAllModels();
        ClearFlying();
        if (_relic != null)
        {
            UnityEngine.Object.Destroy(_relic);
        }

        if (_stream != null)
        {
            UnityEngine.Object.Destroy(_stream.gameObject);
        }

        if (_championLight != null)
        {
            UnityEngine.Object.Destroy(_championLight.gameObject);
        }

        SetMusic(null);

        _relic = null;
        _stream = null;
        _championLight = null;
        _running = false;
        View.Running = false;
        View.Cinematic = false;
        View.AwardIndex = -1;
    }

    /// <summary>A framing for the camera: where it stands, where it looks, and its field of view.</summary>
    private readonly struct Shot
    {
        /// <summary>
        /// Id names the camera move, not the frame: intro 1, wide 40, champion 50, podium 60, orbit
        /// 70, awards 100 plus the index. UpdateCamera treats an unchanged Id as one continuing
        /// move to follow, and a new Id as a new shot to fly or cut to.
        /// </summary>
        public Shot(int id, UnityEngine.Vector3 position, UnityEngine.Vector3 look, float fov = 55f)
        {
            Id = id;
            Position = position;
            Look = look;
            Fov = fov;
        }

        public int Id { get; }
        public UnityEngine.Vector3 Position { get; }
        public UnityEngine.Vector3 Look { get; }
        public float Fov { get; }
    }

    /// <summary>One keyframe of an authored move: a position, and where that position looks.</summary>
    private readonly struct Key
    {
        /// <summary>
        /// Time is the progress through its own move, from 0 to 1, which Track compares against the
        /// phase or beat fraction.
        /// </summary>
        public Key(float time, UnityEngine.Vector3 position, UnityEngine.Vector3 look, float fov)
        {
            Time = time;
            Position = position;
            Look = look;
            Fov = fov;
        }

        public float Time { get; }
        public UnityEngine.Vector3 Position { get; }
        public UnityEngine.Vector3 Look { get; }
        public float Fov { get; }
    }

    /// <summary>The room, applied identically every frame.</summary>
    private struct Pose
    {
        /// <summary>
        /// Levels handed straight to the DungeonScene setters by Apply, mostly from 0 to 1, with
        /// torches allowed up to 1.2. A default Pose has every level at zero and no icon, which is
        /// why IntroPose starts from darkness.
        /// </summary>
        public float Master;
        public float Brightness;
        public float Gate;
        public float NorthDoor;
        public float Throne;
        public float TorchCorridor;
        public float TorchHall;
        public float Braziers;
        public float BrazierGold;
        public float Altar;
        public float AltarPulse;
        public UnityEngine.Color AltarColor;
        public UnityEngine.Texture? Icon;
        public float IconVisible;
        public float Walls;
        public UnityEngine.Color WallColor;
        public float Platforms;
        public float Podium;
        public float CageDrop;
        public float CageLock;
        public float CageLift;
        public float CageRunes;
        public float CageOpen;
        public float ChampionRise;
        public float Stream;
    }

    /// <summary>The fully lit hall, the base of every pose after the introduction.</summary>
    private static CeremonyDirector.Pose Final(UnityEngine.Color core) => new Pose
    {
        Master = 1f,
        Brightness = 1f,
        Gate = 1f,
        NorthDoor = 1f,
        Throne = 1f,
        TorchCorridor = 1.2f,
        TorchHall = 1.2f,
        Braziers = 1f,
        BrazierGold = 1f,
        Altar = 0.6f,
        AltarColor = core,
        Walls = 1f,
        WallColor = CeremonyDirector.Gold,
        Platforms = 0.45f,
        Podium = 1f,
        CageDrop = 1f,
        CageLock = 1f,
        CageLift = 1f,
        CageRunes = 1f,
    };

    /// <summary>
    /// Renders one frame of the ceremony. It reads the hall colour and the phase clock, then builds
    /// a pose, a shot and the platform highlights for the current phase, and finally applies the
    /// lighting, fog, music and camera in that order.
    /// </summary>
    private void Direct(CeremonyOutcome outcome, DungeonScene scene, MatchPhase phase)
    {
        SettingsStore settings = ClientSettings.Store;
        // The Catacomb hall uses a violet core colour and every other hall a blue one. The core
        // colours the altar, the unlit platforms and, in several phases, the wall symbols.
        UnityEngine.Color coreColor = settings.Get(UcaSettings.Ceremony.Hall) == DungeonVariant.Catacomb
            ? new UnityEngine.Color(0.55f, 0.50f, 1f)
            : new UnityEngine.Color(0.40f, 0.75f, 1f);

        (double fraction, double elapsed, double? duration) = CeremonyClient.PhaseClock();
        // The panel's clock and award index are rewritten every frame. Phases that do not present
        // an award leave the index at -1 and the fade at 0.
        View.Fraction = fraction;
        View.Elapsed = elapsed;
        View.Duration = duration;
        View.AwardIndex = -1;
        View.Fade = 0;

        // Any phase before Celebration forgets the orbit's anchor, so the final orbit is anchored
        // afresh when it is reached.
        if (phase < MatchPhase.Celebration)
        {
            _orbitStart = -1f;
        }

        // f is the whole phase's progress from 0 to 1, used by the single-move shots and the
        // podium ramps.
        float f = (float)fraction;
        bool cage = outcome.Cage == CageDecision.Cage;
        CeremonyEntrant? champion = outcome.Champion;
        // Only a caged ceremony has a prisoner.
        CeremonyEntrant? prisoner = cage ? outcome.Prisoner : null;

        Pose pose;
        bool cinematic = true;
        Shot shot;
        // Participants whose platforms are lit fully in the given colour. Apply gives every other
        // platform pose.Platforms in the core colour.
        Dictionary<ParticipantId, UnityEngine.Color> highlights = new Dictionary<ParticipantId, UnityEngine.Color>();

        switch (phase)
        {
            // While results are evaluated, the screen is fully faded and the camera stays with the
            // game, because cinematic is false. Entrants are hidden so the introduction can reveal
            // them.
            case MatchPhase.CeremonyTransition:
                pose = IntroPose(0, 0, coreColor);
                shot = IntroShot(scene, 0);
                cinematic = false;
                View.Fade = 1;
                HideModels(outcome, true);
                break;

            // The introduction splits its fraction into beats. The pose, the camera move, the
            // figures' appearances and the cues all follow that one clock.
            case MatchPhase.CeremonyIntroduction:
            {
                #region The introduction
                (IntroBeat beat, double bp) = CeremonyBeats.IntroAt(fraction);
                View.Intro = beat;
                View.BeatProgress = bp;
                pose = IntroPose(f, (float)bp, coreColor);
                shot = IntroShot(scene, f);
                // The fade runs over the first 2.2 s of the phase, whatever the phase's length. At
                // 1.1 s, Ease(0.5) is 0.5, so the fade is half. After 2.2 s it is 0.
                View.Fade = 1 - Ease((float)elapsed / IntroFadeInSeconds);
                Materialize(outcome, scene, beat, (float)bp);
                IntroCues(beat, bp);
                break;
                #endregion
            }

            // Each award gets an equal share of the phase. For example, 60 s with 4 awards gives
            // 15 s each. Without a duration, or with no awards, each share is 5 s.
            case MatchPhase.AwardsPresentation:
            {
                #region The awards
                ShowAllModels();
                IReadOnlyList<AwardResult> presented = outcome.Presented;
                double span = presented.Count > 0 && duration.HasValue ? duration.Value / presented.Count : 5d;
                (int index, double local) = CeremonyTimeline.AwardAt(elapsed, presented.Count, span);
                // q is the progress within the current award, which drives both its beats and its
                // camera move.
                float q = (float)local;

                // The hall stays lit but without the throne, north door, gold braziers, podium or
                // cage. The walls take the core colour, and the platforms rise to 0.8 so the
                // winners' gold stands out.
                pose = Final(coreColor);
                pose.Gate = 1;
                pose.NorthDoor = 0;
                pose.Throne = 0;
                pose.BrazierGold = 0;
                pose.Braziers = 0.7f;
                pose.WallColor = coreColor;
                pose.Podium = 0;
                pose.CageDrop = pose.CageLock = pose.CageLift = pose.CageRunes = 0;
                pose.Platforms = 0.8f;

                // A negative index means no award is being presented at this moment, so the wide
                // shot is shown and the award-specific steps are skipped.
                if (index < 0)
                {
                    shot = Wide(scene, 0);
                    break;
                }

                View.AwardIndex = index;
                (AwardBeat beat, double bp) = CeremonyBeats.AwardAt(q);
                View.Award = beat;
                View.BeatProgress = bp;

                AwardResult result = presented[index];
                AwardDefinition? def = AwardCatalog.Find(result.AwardId);
                // An award missing from the catalogue is accented in gold instead of its category
                // colour.
                UnityEngine.Color accent = def != null
                    ? ToColor(TrophyIcons.CategoryColor(def.Category))
                    : CeremonyDirector.Gold;

                pose.Icon = IconFor(result.AwardId, def);
                // The icon fades in across Approach and is fully shown from then on.
                pose.IconVisible = beat == AwardBeat.Approach ? (float)bp : 1;
                pose.Altar = 1;
                pose.AltarColor = UnityEngine.Color.Lerp(coreColor, accent, 0.7f);
                // The altar flashes at the reveal and dies away, throbs at about three cycles per
                // unit of beat progress during Pulse, and otherwise glows at 0.2.
                pose.AltarPulse = beat switch
                {
                    AwardBeat.Reveal => 1f - (float)bp,
                    AwardBeat.Pulse => 0.5f + 0.5f * UnityEngine.Mathf.Sin((float)bp * 18f),
                    _ => 0.2f,
                };

                // From the reveal onward, which depends on the declared order of AwardBeat, every
                // winner's platform is lit gold.
                if (beat >= AwardBeat.Reveal)
                {
                    foreach (ParticipantId winner in result.Winners)
                    {
                        highlights[winner] = CeremonyDirector.Gold;
                    }
                }

                // The shot, trophies and cues all take the same award index, so switching to the
                // next award restarts all three together.
                shot = AwardShot(scene, presented, index, q);
                Flying(scene, result, index, beat, (float)bp, settings, def);
                AwardCues(result, def, index, beat, bp);
                break;
                #endregion
            }

            // The ranking reveals places from the last upward. It also clears any award trophies
            // still present.
            case MatchPhase.FinalRanking:
            {
                #region The ranking
                ShowAllModels();
                ClearFlying();
                // Number of places shown so far, counted from the bottom of the ranking.
                int placesRevealed = CeremonyTimeline.PlacesRevealed(elapsed, outcome.Entrants.Count);
                View.PlacesRevealed = placesRevealed;

                pose = Final(coreColor);
                pose.NorthDoor = 0;
                pose.Throne = 0;
                pose.BrazierGold = 0;
                pose.Braziers = 0.7f;
                pose.WallColor = coreColor;
                pose.Podium = 0;
                pose.CageDrop = pose.CageLock = pose.CageLift = pose.CageRunes = 0;
                pose.Platforms = 0.6f;
                pose.Altar = 0.5f;

                int count = outcome.Entrants.Count;
                foreach (CeremonyEntrant e in outcome.Entrants)
                {
                    // Only revealed places are lit, and the champion never is. For example, with 6
                    // entrants and 2 places revealed, places 5 and 6 are lit.
                    if (e.Place > 1 && e.Place > count - placesRevealed)
                    {
                        highlights[e.Id] = PlaceColor(e, outcome);
                    }
                }

                shot = Wide(scene, f);
                // The key includes the count, so each new reveal clicks once. The key for zero
                // reveals is consumed silently.
                Cue("rank" + placesRevealed, placesRevealed > 0 ? "Play_UI_menuClick" : string.Empty, 0);
                break;
                #endregion
            }

            // The champion sequence has its own beats, which drive the dimming, the door, the
            // stream, the relic and the camera.
            case MatchPhase.ChampionReveal:
            {
                #region The champion
                ShowAllModels();
                (ChampionBeat beat, double bp) = CeremonyBeats.ChampionAt(fraction);
                View.Champion = beat;
                View.BeatProgress = bp;

                pose = ChampionPose(beat, (float)bp, coreColor);
                // The champion's platform turns gold from Approach onward, which depends on the
                // declared order of ChampionBeat.
                if (champion != null && beat >= ChampionBeat.Approach)
                {
                    highlights[champion.Id] = CeremonyDirector.Gold;
                }

                shot = ChampionShot(scene, champion, f);
                Relic(scene, champion, beat, (float)bp, settings);
                ChampionCues(beat, bp);
                break;
                #endregion
            }

            // The podium has a different beat list depending on whether a prisoner is caged.
            case MatchPhase.PodiumPresentation:
            {
                #region The podium
                ShowAllModels();
                (PodiumBeat beat, double bp) = CeremonyBeats.PodiumAt(fraction, cage);
                View.Podium = beat;
                View.BeatProgress = bp;

                pose = Final(coreColor);
                // The champion's platform sinks back over the first quarter of the phase while the
                // podium lights come up over the first third. At f = 0.1, the rise is 0.6 and the
                // podium 0.3.
                pose.ChampionRise = 1f - UnityEngine.Mathf.Clamp01(f * 4f);
                pose.Podium = UnityEngine.Mathf.Clamp01(f * 3f);
                pose.Platforms = 0.3f;

                if (cage)
                {
                    // The cage is up before its beat, falls during it and stays down afterwards.
                    pose.CageDrop = beat == PodiumBeat.Cage ? (float)bp : beat > PodiumBeat.Cage ? 1f : 0f;
                    // During Lock, the lock completes by beat progress 0.4, the lift runs from 0.2
                    // to 0.7, and the runes light by one third.
                    pose.CageLock = beat == PodiumBeat.Lock ? UnityEngine.Mathf.Clamp01((float)bp * 2.5f) : 0f;
                    pose.CageLift = beat == PodiumBeat.Lock ? UnityEngine.Mathf.Clamp01((float)bp * 2 - 0.4f) : 0f;
                    pose.CageRunes = beat == PodiumBeat.Lock ? UnityEngine.Mathf.Clamp01((float)bp * 3f) : 0f;
                }
                else
                {
                    pose.CageDrop = pose.CageLock = pose.CageLift = pose.CageRunes = 0;
                }

                shot = PodiumShot(f, cage);
                // From the podium onward the relic only hovers, at its crowned position.
                Relic(scene, champion, ChampionBeat.Crowned, 1f, settings);
                PodiumCues(beat, bp, settings);
                break;
                #endregion
            }

            // The outro hands the camera back to the game and shows the whole room lit.
            case MatchPhase.Celebration:
                ShowAllModels();
                pose = Final(coreColor);
                pose.ChampionRise = 0;
                if (!cage)
                {
                    pose.CageRunes = pose.CageLift = pose.CageLock = pose.CageDrop = 0;
                }
                else if (CeremonyClient.CageOpened)
                {
                    pose.CageRunes = 0;
                    // The cage opens over 1.2 unscaled seconds from the moment CeremonyClient
                    // recorded. Its sound is allowed only while the opening is within its first 35
                    // percent.
                    pose.CageOpen = UnityEngine.Mathf.Clamp01((UnityEngine.Time.unscaledTime - CeremonyClient.CageOpenedAt) / 1.2f);
                    Cue("cageOpen", "Play_UI_podBlastDoorOpen", pose.CageOpen);
                }

                // With cinematic false, UpdateCamera releases the camera over ReleaseSeconds.
                cinematic = false;
                shot = Wide(scene, 1f);
                Relic(scene, champion, ChampionBeat.Crowned, 1f, settings);
                Cue("celebration", "Play_UI_achievementUnlock", 0);
                break;

            // Every later phase orbits the hall. An open cage is shown fully open at once.
            default:
                ShowAllModels();
                pose = Final(coreColor);
                pose.ChampionRise = 0;
                if (!cage)
                {
                    pose.CageRunes = pose.CageLift = pose.CageLock = pose.CageDrop = 0;
                }
                else if (CeremonyClient.CageOpened)
                {
                    pose.CageRunes = 0;
                    pose.CageOpen = 1;
                }

                // On the first frame the anchor is set back by the phase's elapsed time, so the
                // orbit angle matches how long the phase has already run.
                _orbitStart = _orbitStart < 0 ? UnityEngine.Time.unscaledTime - (float)elapsed : _orbitStart;
                shot = Orbit(scene, UnityEngine.Time.unscaledTime - _orbitStart);
                Relic(scene, champion, ChampionBeat.Crowned, 1f, settings);
                break;
        }

        // From the podium onward the cage is sized to its prisoner. This depends on the declared
        // order of MatchPhase.
        if (phase >= MatchPhase.PodiumPresentation)
        {
            SizeCage(scene, prisoner);
        }

        // The room is applied before the fog brightness, the music and the camera, each from the
        // same frame's state.
        Apply(scene, outcome, pose, coreColor, highlights);
        Atmosphere(settings, pose);
        Music(phase, settings);

        View.Cinematic = cinematic;
        UpdateCamera(shot, cinematic, settings);
    }

    /// <summary>
    /// The cage is sized to the prisoner's own body, once. While a connected prisoner's
    /// body is missing early in the podium, sizing waits for it to come back.
    /// </summary>
    private void SizeCage(DungeonScene scene, CeremonyEntrant? prisoner)
    {
        // Runs once per ceremony, and not at all when the scene has no cage.
        if (_cageSized || scene.Cage == null)
        {
            return;
        }

        CharacterBody? body = prisoner != null ? CeremonyDirector.BodyOf(prisoner.Id) : null;
        // The wait lasts only while the phase is under 40 percent. After that, a still-missing
        // body gets the default scale of 1.
        if (body == null && prisoner != null && prisoner.Connected && View.Fraction < 0.4)
        {
            return;
        }

        // The scale is bestFitRadius / 1.3, clamped to 1 through 2.4. A radius of 2.6 gives 2.0,
        // and a radius of 1 gives 1.
        float scale = body != null ? UnityEngine.Mathf.Clamp(body.bestFitRadius / 1.3f, 1f, 2.4f) : 1f;
        scene.Cage.localScale = UnityEngine.Vector3.one * scale;
        _cageSized = true;
        Log.Info($"[Ceremony] The cage is sized for {prisoner?.Name ?? "nobody"}: x{scale:0.00} (body radius {(body != null ? body.bestFitRadius : 0f):0.00}).");
    }

    private static UnityEngine.Color ToColor(Rgba c) => new UnityEngine.Color((float)c.R, (float)c.G, (float)c.B, (float)c.A);

    /// <summary>
    /// Gold, silver and bronze for the top three places. Below that, the caged prisoner is shown in
    /// red and everyone else in grey.
    /// </summary>
    private static UnityEngine.Color PlaceColor(CeremonyEntrant e, CeremonyOutcome outcome)
    {
        if (e.Place == 1)
        {
            return CeremonyDirector.Gold;
        }

        switch (e.Place)
        {
            case 2: return CeremonyDirector.Silver;
            case 3: return CeremonyDirector.Bronze;
        }

        return outcome.Cage == CageDecision.Cage && outcome.Prisoner?.Id == e.Id
            ? CeremonyDirector.Shame
            : new UnityEngine.Color(0.55f, 0.60f, 0.70f);
    }

    /// <summary>
    /// The introduction's lighting. It starts from near darkness and adds the corridor torches, the
    /// gate, the hall torches, the platforms and the wall symbols one beat at a time.
    /// </summary>
    private static CeremonyDirector.Pose IntroPose(float f, float p, UnityEngine.Color core)
    {
        (IntroBeat beat, double bp) = CeremonyBeats.IntroAt(f);
        float local = (float)bp;
        Pose pose = new Pose
        {
            Master = 0.15f,
            Brightness = CeremonyDirector.TurnSeconds, // moonlight, so the arriving dungeon is readable
            AltarColor = core,
            WallColor = CeremonyDirector.Gold,
        };

        switch (beat)
        {
            // Dark keeps only the dim base light.
            case IntroBeat.Dark:
                break;

            case IntroBeat.Torches:
                pose.TorchCorridor = local;
                break;

            case IntroBeat.Gate:
                pose.TorchCorridor = 1.2f;
                pose.Gate = local;
                pose.Brightness = CeremonyDirector.TurnSeconds + 0.2f * local;
                break;

            // HallTorches and every later beat. During HallTorches, e ramps from 0 to 1 and is 1
            // afterwards. At half way through HallTorches, Master is 0.575 and Brightness 0.75.
            default:
            {
                float e = beat == IntroBeat.HallTorches ? local : 1f;
                pose.TorchCorridor = 1.2f;
                pose.Gate = 1f;
                pose.TorchHall = beat == IntroBeat.HallTorches ? local : 1.2f;
                pose.Master = 0.15f + 0.85f * e;
                pose.Brightness = 0.5f + 0.5f * e;
                pose.Braziers = 0.7f * e;
                // The altar glows faintly while the hall torches come up, then settles at 0.6 once
                // the platforms appear.
                pose.Altar = beat >= IntroBeat.Platforms ? 0.6f : 0.25f * e;
                // Platforms and walls each ramp during their own beat and stay on after it, with
                // the platforms held at 0.8.
                pose.Platforms = beat == IntroBeat.Platforms ? local : beat > IntroBeat.Platforms ? 0.8f : 0;
                pose.Walls = beat == IntroBeat.Walls ? local : beat > IntroBeat.Walls ? 1f : 0;
                pose.WallColor = core;
                break;
            }
        }

        return pose;
    }

    /// <summary>
    /// The champion's lighting, built on the fully lit hall with the throne, door, gold braziers,
    /// podium and cage all removed before each beat sets its own levels.
    /// </summary>
    private static CeremonyDirector.Pose ChampionPose(ChampionBeat beat, float p, UnityEngine.Color core)
    {
        Pose pose = Final(core);
        pose.NorthDoor = 0; // the north door stays shut until the drums
        pose.Throne = 0;
        pose.BrazierGold = 0;
        pose.Podium = 0;
        pose.CageDrop = pose.CageLock = pose.CageLift = pose.CageRunes = 0;
        pose.WallColor = core;

        switch (beat)
        {
            // At the end of Winner, Master is 0.12 and Brightness 0.25, the values Suspense begins
            // with, so the dimming does not jump.
            case ChampionBeat.Winner:
                pose.Master = 1f - 0.88f * p;
                pose.Brightness = 1f - 0.75f * p;
                pose.TorchHall = 1.2f - p;
                pose.Braziers = 0.7f * (1f - p);
                pose.Platforms = 0.6f * (1f - p);
                pose.Walls = 1f - p;
                break;

            case ChampionBeat.Suspense:
            {
                // |sin(4πp)|^6 gives four short flashes, peaking at p = 1/8, 3/8, 5/8 and 7/8.
                // These line up with the four drum cues keyed on quarters of the beat.
                float flicker = UnityEngine.Mathf.Pow(UnityEngine.Mathf.Abs(UnityEngine.Mathf.Sin(p * UnityEngine.Mathf.PI * 4f)), 6);
                pose.Master = 0.12f;
                pose.Brightness = 0.25f;
                pose.TorchHall = 0.2f;
                pose.Braziers = 0.25f + 0.75f * flicker;
                pose.BrazierGold = CeremonyDirector.TurnSeconds * flicker;
                pose.Platforms = 0;
                pose.Walls = CeremonyDirector.TurnSeconds * flicker;
                break;
            }

            case ChampionBeat.Drums:
                pose.Master = 0.12f + 0.10f * p;
                pose.Brightness = 0.25f + 0.10f * p;
                pose.TorchHall = 0.2f;
                pose.Braziers = 0.5f;
                pose.NorthDoor = p;
                pose.Platforms = 0;
                pose.Walls = 0;
                break;

            // The stream reaches full strength at two thirds of Approach while the champion's
            // platform rises.
            case ChampionBeat.Approach:
                pose.Master = 0.25f;
                pose.Brightness = CeremonyDirector.FollowSeconds;
                pose.TorchHall = 0.2f;
                pose.Braziers = 0.5f;
                pose.NorthDoor = 1;
                pose.Stream = UnityEngine.Mathf.Clamp01(p * 1.5f);
                pose.ChampionRise = p;
                pose.Platforms = 0;
                pose.Walls = 0;
                break;

            // The room comes back towards full light, the throne appears, and the stream halves as
            // the relic descends.
            case ChampionBeat.Artifact:
                pose.Master = 0.25f + 0.45f * p;
                pose.Brightness = CeremonyDirector.FollowSeconds + 0.4f * p;
                pose.TorchHall = 0.2f + p;
                pose.Braziers = 0.5f + 0.5f * p;
                pose.BrazierGold = p;
                pose.NorthDoor = 1;
                pose.Throne = p;
                pose.Stream = 1f - 0.5f * p;
                pose.ChampionRise = 1;
                pose.Platforms = CeremonyDirector.TurnSeconds * p;
                pose.Walls = p;
                pose.WallColor = CeremonyDirector.Gold;
                break;

            // Once crowned, the stream fades out by the middle of the beat.
            default:
                pose.NorthDoor = 1;
                pose.Throne = 1;
                pose.BrazierGold = 1;
                pose.Stream = UnityEngine.Mathf.Clamp01(0.5f - p);
                pose.ChampionRise = 1;
                pose.WallColor = CeremonyDirector.Gold;
                break;
        }

        return pose;
    }

    /// <summary>
    /// Pushes a pose into the dungeon scene. Fixed fixtures come first, then each platform, then
    /// the podium and cage, and finally the champion's platform, the stream and the key light.
    /// </summary>
    private void Apply(DungeonScene scene, CeremonyOutcome outcome, Pose pose, UnityEngine.Color core, Dictionary<ParticipantId, UnityEngine.Color> highlights)
    {
        scene.SetMasterLight(pose.Master);
        scene.SetGate(pose.Gate);
        scene.SetNorthDoor(pose.NorthDoor);
        scene.SetThrone(pose.Throne);
        scene.SetTorches(pose.TorchCorridor, pose.TorchHall);
        scene.SetBraziers(pose.Braziers, pose.BrazierGold);
        scene.SetAltar(pose.Altar, pose.AltarPulse, pose.AltarColor);
        scene.SetAwardIcon(pose.Icon, pose.IconVisible);
        scene.SetWallSymbols(pose.Walls, pose.WallColor);

        foreach (DungeonScene.Platform platform in scene.Platforms)
        {
            bool lit = highlights.TryGetValue(platform.Id, out UnityEngine.Color color);
            // A highlighted platform is lit at full strength in its own colour. Any other follows
            // the pose's level in the core colour.
            scene.SetPlatform(platform, lit ? 1 : pose.Platforms, lit ? color : core);
        }

        scene.SetPodiumLights(pose.Podium);
        scene.SetCage(pose.CageDrop, pose.CageLock, pose.CageLift, pose.CageRunes);
        scene.OpenCage(pose.CageOpen);

        CeremonyEntrant? champion = outcome.Champion;
        if (champion != null)
        {
            scene.RaisePlatform(champion.Id, pose.ChampionRise);
        }

        Stream(scene, champion, pose.Stream);
        // The key light follows the champion's rise and fades as the podium lights come up. Early
        // in the podium, a rise of 0.6 and a podium of 0.3 give 0.42.
        ChampionKeyLight(scene, champion, pose.ChampionRise * (1f - pose.Podium));
    }

    /// <summary>
    /// The fog is entered once, with the hall and fog settings read at that moment. Only the
    /// brightness follows the pose each frame.
    /// </summary>
    private void Atmosphere(SettingsStore settings, Pose pose)
    {
        if (!_atmosphere.Active)
        {
            _atmosphere.Enter(settings.Get(UcaSettings.Ceremony.Hall), settings.Get(UcaSettings.Ceremony.Fog));
        }

        _atmosphere.SetBrightness(pose.Brightness);
    }

    /// <summary>A point of the dungeon in world space.</summary>
    private static UnityEngine.Vector3 W(float x, float y, float z) => DungeonWorld.Origin + new UnityEngine.Vector3(x, y, z);

    /// <summary>
    /// A dungeon layout point converted to world space, then raised by up.
    /// </summary>
    private static UnityEngine.Vector3 W(Vec3 local, float up = 0) => DungeonWorld.ToWorld(local) + UnityEngine.Vector3.up * up;

    /// <summary>
    /// Smoothstep of t clamped to 0 through 1, so values outside that range hold at the ends.
    /// </summary>
    private static float Ease(float t) => UnityEngine.Mathf.SmoothStep(0, 1, UnityEngine.Mathf.Clamp01(t));

    /// <summary>The centroid of the platforms, or a point in front of the hall when there are none.</summary>
    private static UnityEngine.Vector3 PlatformsCentre(DungeonScene scene)
    {
        if (scene.Platforms.Count == 0)
        {
            return W(0f, 1f, -6f);
        }

        UnityEngine.Vector3 sum = UnityEngine.Vector3.zero;
        foreach (DungeonScene.Platform p in scene.Platforms)
        {
            sum += p.Root.position;
        }

        return sum / scene.Platforms.Count;
    }

    /// <summary>
    /// Raises a camera position so that its line of sight to the target passes above the
    /// altar when that line would cross it.
    /// </summary>
    private static UnityEngine.Vector3 OverAltar(UnityEngine.Vector3 camera, UnityEngine.Vector3 target)
    {
        UnityEngine.Vector3 altar = W(DungeonLayout.Altar);
        float plane = altar.y + 3.7f;
        UnityEngine.Vector2 a = new UnityEngine.Vector2(camera.x, camera.z);
        UnityEngine.Vector2 t = new UnityEngine.Vector2(target.x, target.z) - a;
        UnityEngine.Vector2 o = new UnityEngine.Vector2(altar.x, altar.z);
        float f = t.sqrMagnitude < 0.01f ? 0 : UnityEngine.Mathf.Clamp01(UnityEngine.Vector2.Dot(o - a, t) / t.sqrMagnitude);

        // Only a line passing near the altar, and not right at the subject, is raised.
        if (f >= 0.95f || UnityEngine.Vector2.Distance(a + t * f, o) > 3.4f)
        {
            return camera;
        }

        float required = f <= 0.001f ? plane : (plane - target.y * f) / (1f - f);
        camera.y = UnityEngine.Mathf.Max(camera.y, required);
        return camera;
    }

    /// <summary>Where the feet of a platform's figure are.</summary>
    private static UnityEngine.Vector3 TopOf(DungeonScene scene, ParticipantId id)
    {
        DungeonScene.Platform? platform = scene.PlatformOf(id);
        // A figure's feet stand 0.3 above its platform's root. An entrant without a platform falls
        // back to the platforms' centre.
        return platform == null
            ? PlatformsCentre(scene)
            : platform.Root.position + UnityEngine.Vector3.up * 0.3f;
    }

    /// <summary>
    /// A move through keyframes. Position is a cubic Hermite per axis with tangents from
    /// the neighbouring keys, so the move does not stop where one key meets the next. Aim
    /// and field of view are interpolated the same way.
    /// </summary>
    private static CeremonyDirector.Shot Track(int id, float t, params CeremonyDirector.Key[] keys)
    {
        // One key, or a time at or before the first key, gives the first key's framing. A time at
        // or after the last key gives the last one's.
        int last = keys.Length - 1;
        if (last == 0 || t <= keys[0].Time)
        {
            return new Shot(id, keys[0].Position, keys[0].Look, keys[0].Fov);
        }

        if (t >= keys[last].Time)
        {
            return new Shot(id, keys[last].Position, keys[last].Look, keys[last].Fov);
        }

        // Finds the segment holding t. With keys at 0, 0.44 and 0.56 and t = 0.5, i becomes 1 and
        // the segment runs from 0.44 to 0.56 with u = 0.5.
        int i = 0;
        while (i < last - 1 && t > keys[i + 1].Time)
        {
            i++;
        }

        Key a = keys[i], b = keys[i + 1];
        // Neighbour indices are clamped, so the first and last segments reuse their own end keys.
        Key before = keys[UnityEngine.Mathf.Max(0, i - 1)], after = keys[UnityEngine.Mathf.Min(last, i + 2)];
        float span = UnityEngine.Mathf.Max(0.0001f, b.Time - a.Time);
        float u = (t - a.Time) / span;
        float u2 = u * u;
        float u3 = u2 * u;
        // Cubic Hermite basis weights for the two end values and the two tangents at u.
        float h00 = 2 * u3 - 3 * u2 + 1, h10 = u3 - 2 * u2 + u, h01 = -2 * u3 + 3 * u2, h11 = u3 - u2;

        // Time across each neighbouring pair of keys, for the tangents; none at the ends.
        float tBefore = i > 0 ? b.Time - before.Time : 0;
        float tAfter = i + 1 < last ? after.Time - a.Time : 0;

        // The tangent at each end of the segment is the slope between that key's neighbours, over
        // their time gap. It is multiplied by span to turn a slope per unit time into one per unit
        // u. Zero tangents at the ends of the move make it ease in and out.
        UnityEngine.Vector3 Curve(UnityEngine.Vector3 pa, UnityEngine.Vector3 pb, UnityEngine.Vector3 pBefore, UnityEngine.Vector3 pAfter)
        {
            UnityEngine.Vector3 m0 = tBefore > 0 ? (pb - pBefore) / tBefore : UnityEngine.Vector3.zero;
            UnityEngine.Vector3 m1 = tAfter > 0 ? (pAfter - pa) / tAfter : UnityEngine.Vector3.zero;
            return h00 * pa + h10 * span * m0 + h01 * pb + h11 * span * m1;
        }

        // Field of view uses the same tangents and weights as position.
        float f0 = tBefore > 0 ? (b.Fov - before.Fov) / tBefore : 0, f1 = tAfter > 0 ? (after.Fov - a.Fov) / tAfter : 0;

        // Aim is carried as unwrapped yaw and pitch in degrees, so the move never turns the long way.
        UnityEngine.Vector3 ab = Aim(before.Position, before.Look);
        // Each aim is unwrapped against the one before it, in order. A yaw of 170 followed by -170
        // becomes 190, a 20 degree turn.
        UnityEngine.Vector3 ka = Unwrapped(Aim(a.Position, a.Look), ab);
        UnityEngine.Vector3 kb = Unwrapped(Aim(b.Position, b.Look), ka);
        UnityEngine.Vector3 ka2 = Unwrapped(Aim(after.Position, after.Look), kb);

        UnityEngine.Vector3 position = Curve(a.Position, b.Position, before.Position, after.Position);
        UnityEngine.Vector3 aim = Curve(ka, kb, ab, ka2);
        // The interpolated yaw and pitch are turned back into a look point 20 units ahead, because
        // Shot carries a target, not an angle.
        return new Shot(id, position, position + UnityEngine.Quaternion.Euler(aim.y, aim.x, 0) * UnityEngine.Vector3.forward * 20f,
            h00 * a.Fov + h10 * span * f0 + h01 * b.Fov + h11 * span * f1);
    }

    /// <summary>The way in: along the corridor, through the gate and over the platforms.</summary>
    private static CeremonyDirector.Shot IntroShot(DungeonScene scene, float f)
    {
        // Keys run along the corridor until 0.44, rise over the gate, pan across the platforms
        // from each side, and settle at IntroEnd looking into the hall.
        UnityEngine.Vector3 centre = PlatformsCentre(scene);

        CeremonyDirector.Key[] keys =
        {
            new CeremonyDirector.Key(0, W(0, 2.3f, -56), W(0, 3.2f, -20), 55),
            new CeremonyDirector.Key(0.44f, W(0, 2.4f, -35), W(0, 3.4f, -10), 55),
            new CeremonyDirector.Key(0.56f, W(0, 6.5f, -25), W(0, 2.5f, 0), 58),
            new CeremonyDirector.Key(0.70f, W(-8, 8, -18), centre + UnityEngine.Vector3.up * 1.2f, 58),
            new CeremonyDirector.Key(0.86f, W(8, 7, -18), centre + UnityEngine.Vector3.up * 1.4f, 55),
            new CeremonyDirector.Key(1, IntroEnd, W(0, 3.5f, 6), 60),
        };
        return Track(1, f, keys);
    }

    /// <summary>
    /// Where the introduction ends. The first award's move chooses its side of the hall relative to
    /// this point.
    /// </summary>
    private static UnityEngine.Vector3 IntroEnd => W(0, 10, -19);

    /// <summary>The whole ring of platforms from in front.</summary>
    private static CeremonyDirector.Shot Wide(DungeonScene scene, float f)
    {
        // A slow push-in from z 13.5 to 11.5 over the phase, always looking at the platforms'
        // centre.
        UnityEngine.Vector3 centre = PlatformsCentre(scene) + UnityEngine.Vector3.up;
        return Track(40, f,
            new CeremonyDirector.Key(0, W(0, 8.5f, 13.5f), centre, 60),
            new CeremonyDirector.Key(1, W(0, 7.5f, 11.5f), centre, 60));
    }

    /// <summary>
    /// Circles a point in the hall at radius 17 and 8 above it, starting at 200 degrees and turning
    /// 4 degrees per second, a full turn every 90 s. After 10 s the angle is 240 degrees.
    /// </summary>
    private static CeremonyDirector.Shot Orbit(DungeonScene scene, float seconds)
    {
        float degrees = 200 + seconds * 4f;
        float radians = degrees * UnityEngine.Mathf.Deg2Rad;
        UnityEngine.Vector3 centre = W(0, 2.5f, 8);
        return new Shot(70, centre + new UnityEngine.Vector3(UnityEngine.Mathf.Sin(radians) * 17f, 8f, UnityEngine.Mathf.Cos(radians) * 17f), centre, 60f);
    }

    /// <summary>
    /// Every earlier award's move is rebuilt each frame, so each move starts on the side where the
    /// previous one ended. The result depends only on the outcome, so it is the same on every
    /// client.
    /// </summary>
    private static CeremonyDirector.Shot AwardShot(DungeonScene scene, IReadOnlyList<AwardResult> presented, int index, float q)
    {
        UnityEngine.Vector3 previous = IntroEnd;
        CeremonyDirector.Key[] keys = AwardKeys(scene, presented[0], previous);
        for (int i = 1; i <= index; i++)
        {
            keys = AwardKeys(scene, presented[i], keys[keys.Length - 1].Position);
        }

        // Each award has its own shot id, so moving to the next award starts a new flight.
        return Track(100 + index, q, keys);
    }

    /// <summary>
    /// The camera move of one award. It stands on the side of the line between the winners
    /// and the altar that the previous move ended on, and turns from the trophy to the
    /// winners. Winners far apart are framed from above and behind the altar instead.
    /// </summary>
    private static CeremonyDirector.Key[] AwardKeys(DungeonScene scene, AwardResult award, UnityEngine.Vector3 previous)
    {
        // The trophy point sits 2.5 above the altar and 3.05 forward of it, where each move starts
        // looking.
        UnityEngine.Vector3 altar = W(DungeonLayout.Altar);
        UnityEngine.Vector3 trophy = altar + new UnityEngine.Vector3(0, 2.5f, 3.05f);
        List<UnityEngine.Vector3> figures = award.Winners.Select(w => TopOf(scene, w)).ToList();
        // The winners' centroid, or the platforms' centre when the award has no winners.
        UnityEngine.Vector3 winners = figures.Count == 0
            ? PlatformsCentre(scene)
            : figures.Aggregate(UnityEngine.Vector3.zero, (a, b) => a + b) / figures.Count;
        // Spread is the largest distance from a winner to the centroid, and 0 for one winner.
        float spread = figures.Count <= 1 ? 0 : figures.Max(
            t => UnityEngine.Vector3.Distance(t, winners));
        UnityEngine.Vector3 look = winners + UnityEngine.Vector3.up * 1.3f;

        // Flat direction from the winners to the altar. When they are within 0.1 of each other,
        // world forward is used instead.
        UnityEngine.Vector3 toward = altar - winners;
        toward.y = 0;
        float d0 = toward.magnitude;
        toward = d0 < 0.1f ? UnityEngine.Vector3.forward : toward / d0;

        // Winners more than 3 units from their centroid are framed from above the altar, pushed
        // further back the wider they stand. The look moves from above the altar to the winners.
        if (spread > 3f)
        {
            UnityEngine.Vector3 high = altar + toward * (4.5f + spread * 0.5f) + UnityEngine.Vector3.up * 6.4f;
            UnityEngine.Vector3 low = altar + toward * (3.4f + spread * 0.45f) + UnityEngine.Vector3.up * 5.6f;
            UnityEngine.Vector3 over = altar + UnityEngine.Vector3.up * 2.4f;

            return new[]
            {
                new Key(0f, high, over, 54),
                new Key(0.38f, UnityEngine.Vector3.Lerp(high, low, 0.3f), over, 54),
                new Key(0.62f, UnityEngine.Vector3.Lerp(high, low, 0.7f), UnityEngine.Vector3.Lerp(over, look, 0.75f), 53),
                new Key(1f, low, look, 52),
            };
        }

        // The camera circles the midpoint of the winners and the altar, on whichever side of that
        // line the previous move ended.
        UnityEngine.Vector3 middle = UnityEngine.Vector3.Lerp(winners, altar, 0.5f);
        UnityEngine.Vector3 side = UnityEngine.Vector3.Cross(UnityEngine.Vector3.up, toward);
        if (UnityEngine.Vector3.Dot(previous - middle, side) < 0f)
        {
            side = -side;
        }

        // For example, winners 10 from the altar with a spread of 1 give a radius of 11. The keys
        // close in to 85 percent of it as the move turns to the winners.
        float radius = 0.55f * d0 + 4.5f + spread;

        return new[]
        {
            new Key(0.00f, middle + side * radius + toward * 3.2f + UnityEngine.Vector3.up * 3.6f, trophy, 50),
            new Key(0.38f, middle + side * (radius * 0.95f) + toward * 2.6f + UnityEngine.Vector3.up * 3.4f, trophy, 50),
            new Key(0.62f, middle + side * (radius * 0.9f) + toward * 1.6f + UnityEngine.Vector3.up * 3f, UnityEngine.Vector3.Lerp(trophy, look, 0.7f), 49),
            new Key(1.00f, middle + side * (radius * 0.85f) + toward * 1.0f + UnityEngine.Vector3.up * 2.7f, look, 48),
        };
    }

    /// <summary>
    /// The champion's moment: wide over the platforms, in towards the champion, past the
    /// north door, and around the champion's platform.
    /// </summary>
    private static CeremonyDirector.Shot ChampionShot(DungeonScene scene, CeremonyEntrant? champion, float f)
    {
        // Without a champion, the move is built around the platforms' centre.
        UnityEngine.Vector3 top = champion != null ? TopOf(scene, champion.Id) : PlatformsCentre(scene);

        UnityEngine.Vector3 altar = W(DungeonLayout.Altar);
        UnityEngine.Vector3 front = altar - top;
        front.y = 0;
        front = front.sqrMagnitude < 0.01f ? UnityEngine.Vector3.forward : front.normalized;
        // Which side of the hall the champion's platform is on. It mirrors the angles, so the
        // swing passes on the outer side.
        float outward = top.x - DungeonWorld.Origin.x >= 0 ? 1f : -1f;
        // Angle 0 stands between the champion and the altar, facing the champion. 180 stands
        // behind them, so the keys from 0.42 to 0.72 sweep from behind the champion round to the
        // front.
        UnityEngine.Vector3 Around(float angle, float radius, float height) =>
            top + UnityEngine.Quaternion.AngleAxis(angle * outward, UnityEngine.Vector3.up) * front * radius
                + UnityEngine.Vector3.up * height;

        UnityEngine.Vector3 door = W(DungeonLayout.NorthDoor, 5);
        UnityEngine.Vector3 head = top + UnityEngine.Vector3.up * 1.3f;
        UnityEngine.Vector3 wide = W(outward * 14f, 8.3f, 3f);
        // Behind the champion, looking past them at the north door as it opens.
        UnityEngine.Vector3 close = Around(180, 5.5f, 3.4f);

        return Track(50, f,
            new CeremonyDirector.Key(0.00f, W(0, 8.2f, 12.5f), PlatformsCentre(scene) + UnityEngine.Vector3.up, 60),
            new CeremonyDirector.Key(0.20f, wide, top + UnityEngine.Vector3.up * 1.2f, 58),
            new CeremonyDirector.Key(0.31f, UnityEngine.Vector3.Lerp(wide, close, 0.55f) + UnityEngine.Vector3.up, UnityEngine.Vector3.Lerp(top + UnityEngine.Vector3.up * 1.5f, door, 0.08f), 57),
            new CeremonyDirector.Key(0.42f, close, door, 56),
            new CeremonyDirector.Key(0.50f, Around(135, 5.2f, 3.6f), UnityEngine.Vector3.Lerp(door, head, 0.95f), 54),
            new CeremonyDirector.Key(0.58f, Around(90, 5.0f, 3.6f), head, 52),
            new CeremonyDirector.Key(0.66f, Around(40, 4.4f, 2.6f), top + UnityEngine.Vector3.up * 1.6f, 50),
            new CeremonyDirector.Key(0.72f, Around(0, 3.8f, 2f), top + UnityEngine.Vector3.up * 2.1f, 50),
            new CeremonyDirector.Key(0.86f, Around(-20, 4.6f, 2.3f), top + UnityEngine.Vector3.up * 1.7f, 51),
            new CeremonyDirector.Key(1f, Around(-40, 5.4f, 2.6f), top + UnityEngine.Vector3.up * 1.6f, 52));
    }

    /// <summary>
    /// The podium from in front and above. With a prisoner, the move then turns to the
    /// cage as it drops and locks.
    /// </summary>
    private static CeremonyDirector.Shot PodiumShot(float f, bool cage)
    {
        UnityEngine.Vector3 box = W(DungeonLayout.Cage, 2.2f); // a body's middle in the cage

        // Both moves start above the podium's front looking across it. Without a cage, the move
        // simply descends.
        Key arrival = new Key(0, W(0, 7.2f, 0.5f), W(0, 3.4f, 17), 58);
        if (!cage)
        {
            return Track(60, f,
                arrival,
                new Key(1, W(0, 6, 6.5f), W(0, 3.6f, 18), 55));
        }

        // With a cage, the first 42 percent matches the plain move, then the camera swings left
        // and lowers onto the cage.
        return Track(60, f,
            arrival,
            new Key(0.42f, W(0, 6, 6.5f), W(0, 3.6f, 18), 55),
            new Key(0.55f, W(-9, 4.2f, 5), box + UnityEngine.Vector3.up * 1.5f, 56),
            new Key(0.78f, W(-10, 4, 5.6f), box + UnityEngine.Vector3.up * 0.2f, 55),
            new Key(1f, W(-11.5f, 3.4f, 6.6f), box, 52));
    }

    /// <summary>
    /// Drives the ceremony camera. A new shot is cut to or flown to along an arc; the camera
    /// then follows it smoothly. Outside cinematic phases the camera is handed back.
    /// </summary>
    private void UpdateCamera(Shot shot, bool cinematic, SettingsStore settings)
    {
        // Outside cinematic phases, the camera is released over 3.6 s and the shot is forgotten,
        // so the next cinematic phase starts with a fresh cut.
        if (!cinematic)
        {
            if (_camera.Engaged)
            {
                _camera.Release(ReleaseSeconds);
            }

            _shot = -1;
            return;
        }

        bool motion = settings.Get(UcaSettings.Ceremony.CameraMotion);
        // Large frame gaps are capped at 0.1 s, so a hitch cannot throw the smoothing or the
        // flight far ahead.
        float dt = UnityEngine.Mathf.Min(UnityEngine.Time.unscaledDeltaTime, 0.1f);
        UnityEngine.Vector2 aim = Aim(shot.Position, shot.Look);

        // Only a change of shot id starts a cut or a flight. Otherwise the existing shot is
        // followed.
        if (shot.Id != _shot)
        {
            // With no previous shot this is a cut, unless the player's own view can stand in as
            // the start of a flight.
            bool cut = _shot < 0;
            _shot = shot.Id;
            Shots++;

            // The first shot starts from the player's own view when it is not hidden by the fade.
            if (cut && motion && View.Fade < 0.5f && PlayerView(out UnityEngine.Vector3 viewPosition, out UnityEngine.Quaternion viewRotation, out float viewFov))
            {
                _camPos = viewPosition;
                _camAim = Aim(viewRotation * UnityEngine.Vector3.forward);
                _camFov = viewFov;
                _camVel = UnityEngine.Vector3.zero;
                _aimVel = UnityEngine.Vector2.zero;
                _fovVel = 0f;
                cut = false;
            }

            // A cut, or any shot with camera motion turned off, jumps straight to the shot and
            // stops any flight in progress.
            if (cut || !motion)
            {
                _camPos = shot.Position;
                _camAim = aim;
                _camFov = shot.Fov;
                _camVel = UnityEngine.Vector3.zero;
                _aimVel = UnityEngine.Vector2.zero;
                _fovVel = 0f;
                _inFlight = false;
            }
            else
            {
                // The flight length is 0.4 s plus the longer of the move and turn times, clamped
                // to 1.2 through 4.2 s. Flying 18 units with a 40 degree turn gives 0.4 +
                // max(3.75, 1.15) = 4.15 s. The arc's lift is a tenth of the distance, at most 3,
                // here 1.8.
                float distance = UnityEngine.Vector3.Distance(_camPos, shot.Position);
                float turn = UnityEngine.Mathf.Abs(UnityEngine.Mathf.DeltaAngle(_camAim.x, aim.x)) + UnityEngine.Mathf.Abs(aim.y - _camAim.y);
                _inFlight = true;
                _flightTime = 0f;
                _flightDuration = UnityEngine.Mathf.Clamp(0.4f + UnityEngine.Mathf.Max(1.875f * distance / FlightMaxSpeed, 1.875f * turn / FlightMaxTurn), 1.2f, 4.2f);
                _flightLift = UnityEngine.Mathf.Clamp(distance * 0.1f, 0f, 3f);
                _flightFromPos = _camPos;
                _flightFromAim = _camAim;
                _flightFromFov = _camFov;
                Flights++;
            }
        }

        UnityEngine.Vector3 position = shot.Position;
        UnityEngine.Vector2 target = aim;
        float fov = shot.Fov;

        if (_inFlight)
        {
            _flightTime += dt;
            float s = Smoother(_flightTime / _flightDuration);
            // The arc rises by sin(πs), so it is highest half way. The new shot's target is
            // followed live, so a moving shot still ends where it should.
            position = UnityEngine.Vector3.Lerp(_flightFromPos, shot.Position, s) + UnityEngine.Vector3.up * (_flightLift * UnityEngine.Mathf.Sin(UnityEngine.Mathf.PI * s));
            target = new UnityEngine.Vector2(UnityEngine.Mathf.LerpAngle(_flightFromAim.x, aim.x, s), UnityEngine.Mathf.Lerp(_flightFromAim.y, aim.y, s));
            fov = UnityEngine.Mathf.Lerp(_flightFromFov, shot.Fov, s);
            // The flight ends once its time is used. After that, the shot is followed directly.
            _inFlight = _flightTime < _flightDuration;
        }

        // SmoothDamp runs even during a flight, so the flight path is itself softened by the
        // follow and turn smoothing.
        if (motion)
        {
            _camPos = UnityEngine.Vector3.SmoothDamp(_camPos, position, ref _camVel, FollowSeconds, float.PositiveInfinity, dt);
            _camAim.x = UnityEngine.Mathf.SmoothDampAngle(_camAim.x, target.x, ref _aimVel.x, TurnSeconds, float.PositiveInfinity, dt);
            _camAim.y = UnityEngine.Mathf.SmoothDampAngle(_camAim.y, target.y, ref _aimVel.y, TurnSeconds, float.PositiveInfinity, dt);
            _camFov = UnityEngine.Mathf.SmoothDamp(_camFov, fov, ref _fovVel, FollowSeconds, float.PositiveInfinity, dt);
        }
        else
        {
            _camPos = position;
            _camAim = target;
            _camFov = fov;
        }

        // Each axis shakes by up to 0.1 times the strength, from Perlin noise sampled 11 times a
        // second. Strength decays even when the shake setting is off, so a shake of 1 is gone
        // after about 0.45 s.
        UnityEngine.Vector3 shake = UnityEngine.Vector3.zero;
        if (_shake > 0.001f)
        {
            if (settings.Get(UcaSettings.Ceremony.CameraShake))
            {
                float n = UnityEngine.Time.unscaledTime * 11f;
                shake = new UnityEngine.Vector3(
                    UnityEngine.Mathf.PerlinNoise(n, 0.3f) - 0.5f,
                    UnityEngine.Mathf.PerlinNoise(0.7f, n) - 0.5f,
                    UnityEngine.Mathf.PerlinNoise(n, n) - 0.5f) * (0.2f * _shake);
            }

            _shake = UnityEngine.Mathf.MoveTowards(_shake, 0f, UnityEngine.Time.unscaledDeltaTime * 2.2f);
        }

        // The camera is engaged every cinematic frame with the smoothed state, plus the shake.
        _camera.Position = _camPos + shake;
        _camera.Rotation = UnityEngine.Quaternion.Euler(_camAim.y, _camAim.x, 0f);
        _camera.Fov = _camFov;
        _camera.Engage(0f);
    }

    /// <summary>The local player's camera, so the first shot can start from it.</summary>
    private static bool PlayerView(out UnityEngine.Vector3 position, out UnityEngine.Quaternion rotation, out float fov)
    {
        // Uses the first rig that belongs to a local user and has a scene camera. Without one it
        // returns false, and the first shot becomes a cut.
        foreach (CameraRigController rig in CameraRigController.readOnlyInstancesList)
        {
            if (rig && rig.localUserViewer != null && rig.sceneCam)
            {
                UnityEngine.Transform transform = rig.sceneCam.transform;
                position = transform.position;
                rotation = transform.rotation;
                fov = rig.sceneCam.fieldOfView;
                return true;
            }
        }

        position = UnityEngine.Vector3.zero;
        rotation = UnityEngine.Quaternion.identity;
        fov = 60f;
        return false;
    }

    /// <summary>Yaw kept continuous with the previous one, so interpolation never turns the long way.</summary>
    private static UnityEngine.Vector3 Unwrapped(UnityEngine.Vector2 aim, UnityEngine.Vector3 previous) =>
        new UnityEngine.Vector3(previous.x + UnityEngine.Mathf.DeltaAngle(previous.x, aim.x), aim.y, 0f);

    /// <summary>
    /// Yaw and pitch needed to look from position to target.
    /// </summary>
    private static UnityEngine.Vector2 Aim(UnityEngine.Vector3 position, UnityEngine.Vector3 target) => Aim(target - position);

    /// <summary>Yaw and pitch, in degrees, of a direction.</summary>
    private static UnityEngine.Vector2 Aim(UnityEngine.Vector3 direction)
    {
        // A zero-length direction aims at yaw 0 and pitch 0.
        if (direction.sqrMagnitude < 1e-06f)
        {
            return UnityEngine.Vector2.zero;
        }

        // Yaw 0 faces +z. Pitch is negated because positive Euler x tilts a Unity camera downward.
        // A direction of (0, 1, 1) gives yaw 0 and pitch -45.
        float flat = new UnityEngine.Vector2(direction.x, direction.z).magnitude;
        return new UnityEngine.Vector2(
            UnityEngine.Mathf.Atan2(direction.x, direction.z) * UnityEngine.Mathf.Rad2Deg,
            -UnityEngine.Mathf.Atan2(direction.y, flat) * UnityEngine.Mathf.Rad2Deg);
    }

    /// <summary>
    /// Quintic smootherstep on t clamped to 0 through 1, with zero speed and acceleration at both
    /// ends. At 0.5 it returns 0.5.
    /// </summary>
    private static float Smoother(float t)
    {
        t = UnityEngine.Mathf.Clamp01(t);
        return t * t * t * (t * (t * 6f - 15f) + 10f);
    }

    /// <summary>The award trophies: one per winner, rising out of the altar and flying to its winner.</summary>
    private void Flying(DungeonScene scene, AwardResult award, int index, AwardBeat beat, float p,
        SettingsStore settings, AwardDefinition? def)
    {
        // Trophies are removed when the setting is off or the award has no winners.
        if (!settings.Get(UcaSettings.Ceremony.ShowTrophies) || award.Winners.Count == 0) { ClearFlying(); return; }

        // A new award index destroys the old trophies and builds one per winner, parented under
        // the dungeon root.
        if (_flyingFor != index)
        {
            ClearFlying();
            _flyingFor = index;
            TrophyArt art = def?.IsJoke == true ? TrophyArt.Joke : TrophyArt.Bonus;
            foreach (ParticipantId winner in award.Winners)
            {
                UnityEngine.GameObject model = TrophyModels.Build(art, DungeonWorld.Root.transform, 0.9f);
                _flying.Add((model, winner));
            }
        }

        const float height = 2.4f; // the trophy floats above its winner
        UnityEngine.Vector3 altar = W(DungeonLayout.Altar, 2.6f);

        foreach ((UnityEngine.GameObject model, ParticipantId winner) in _flying)
        {
            // A trophy destroyed elsewhere is skipped rather than recreated.
            if (model == null)
            {
                continue;
            }

            UnityEngine.Vector3 over = TopOf(scene, winner) + UnityEngine.Vector3.up * height;
            switch (beat)
            {
                case AwardBeat.Approach:    // hidden in the altar
                case AwardBeat.Pulse:       // it climbs out of the altar
                {
                    // During Approach the trophy is inactive at scale 0 inside the altar. During
                    // Pulse it rises 0.9 and grows to full size.
                    float e = beat == AwardBeat.Approach ? 0 : Ease(p);
                    model.SetActive(beat == AwardBeat.Pulse);
                    model.transform.position = altar + UnityEngine.Vector3.up * (0.2f + 0.9f * e);
                    model.transform.localScale = UnityEngine.Vector3.one * 0.9f * e;
                    break;
                }
                case AwardBeat.Reveal:
                    model.SetActive(true);
                    model.transform.position = altar + UnityEngine.Vector3.up * 1.1f;
                    model.transform.localScale = UnityEngine.Vector3.one * 0.9f;
                    break;

                case AwardBeat.Present:     // flies in an arc to its winner
                {
                    model.SetActive(true);
                    float k = Ease(p);
                    UnityEngine.Vector3 from = altar + UnityEngine.Vector3.up * 1.1f;
                    // Along the path, the trophy lifts by up to 3.2 above the straight line,
                    // highest half way.
                    model.transform.position = UnityEngine.Vector3.Lerp(from, over, k) + UnityEngine.Vector3.up * (UnityEngine.Mathf.Sin(k * UnityEngine.Mathf.PI) * 3.2f);
                    model.transform.localScale = UnityEngine.Vector3.one * 0.9f;
                    break;
                }
                // Result bobs the trophy and shrinks it from 0.9 to 0.6, then to nothing over the
                // last 15 percent of the beat. At p = 0.925 the scale is 0.3.
                default:                    // floats above the winner, then shrinks away
                    model.SetActive(true);
                    model.transform.position = over + UnityEngine.Vector3.up * (0.15f * UnityEngine.Mathf.Sin(UnityEngine.Time.time * 2f));
                    model.transform.localScale = UnityEngine.Vector3.one * UnityEngine.Mathf.Lerp(0.9f, 0.6f, p);
                    if (p > 0.85f)
                    {
                        model.transform.localScale = UnityEngine.Vector3.one * UnityEngine.Mathf.Lerp(0.6f, 0, (p - 0.85f) / 0.15f);
                    }

                    break;
            }
        }

        // A gold burst per winner at the start of Result, keyed by award index and winner so it
        // fires once. A frame that first arrives after 5 percent of the beat gets no burst.
        if (beat == AwardBeat.Result && p < 0.05f)
        {
            foreach ((_, ParticipantId winner) in _flying)
            {
                BurstOnce("arrive" + index + ":" + winner.Value, TopOf(scene, winner) + UnityEngine.Vector3.up * height, CeremonyDirector.Gold, 30, 0.8f);
            }
        }
    }

    /// <summary>
    /// Emits a burst only the first time its key is seen in this ceremony.
    /// </summary>
    private void BurstOnce(string key, UnityEngine.Vector3 position, UnityEngine.Color color, int count, float size)
    {
        if (_bursts.Add(key))
        {
            Burst(position, color, count, size);
        }
    }

    /// <summary>
    /// Destroys every trophy still alive and marks no award as shown.
    /// </summary>
    private void ClearFlying()
    {
        foreach ((UnityEngine.GameObject model, _) in _flying)
        {
            if (model != null)
            {
                UnityEngine.Object.Destroy(model);
            }
        }

        _flying.Clear();
        _flyingFor = -1;
    }

    private void Relic(DungeonScene scene, CeremonyEntrant? champion, ChampionBeat beat, float p, SettingsStore settings)
    {
        // The relic exists only from the Artifact beat onward, with a champion and with trophies
        // shown. Otherwise it is destroyed.
        if (champion == null || beat < ChampionBeat.Artifact || !settings.Get(UcaSettings.Ceremony.ShowTrophies))
        {
            if (_relic != null)
            {
                UnityEngine.Object.Destroy(_relic);
                _relic = null;
            }

            return;
        }

        if (_relic == null)
        {
            // Built once and reused until destroyed.
            _relic = TrophyModels.Build(TrophyArt.Champion, DungeonWorld.Root.transform, 0.75f);
        }

        // Above the champion's body when it is in the dungeon, else above their platform.
        CharacterBody? body = CeremonyDirector.BodyOf(champion.Id);
        // Above a body in the dungeon, the relic floats over its core at the larger of 1.2 and the
        // body radius, plus 1.1. Otherwise it floats 3.2 above the platform.
        UnityEngine.Vector3 above = body != null && body.IsInDungeon()
            ? body.corePosition + UnityEngine.Vector3.up * (UnityEngine.Mathf.Max(1.2f, body.bestFitRadius) + 1.1f)
            : TopOf(scene, champion.Id) + UnityEngine.Vector3.up * 3.2f;

        // During Artifact the relic falls 7 units and shrinks from 1.3 to 0.75, with one burst in
        // the last 8 percent. Afterwards it eases toward a bobbing point with factor 1 - e^(-10
        // dt), about 15 percent per frame at 60 frames per second.
        if (beat == ChampionBeat.Artifact)
        {
            // It descends from high above and shrinks to its resting size.
            float e = Ease(p);
            _relic.transform.position = UnityEngine.Vector3.Lerp(above + UnityEngine.Vector3.up * 7f, above, e);
            _relic.transform.localScale = UnityEngine.Vector3.one * UnityEngine.Mathf.Lerp(1.3f, 0.75f, e);
            if (p > 0.92f)
            {
                BurstOnce("relic" + _serial, above, CeremonyDirector.Gold, 60, 1.2f);
            }
        }
        else
        {
            // Hovering above the champion.
            _relic.transform.position = UnityEngine.Vector3.Lerp(_relic.transform.position,
                above + UnityEngine.Vector3.up * (0.12f * UnityEngine.Mathf.Sin(UnityEngine.Time.time * 1.6f)), 1f - UnityEngine.Mathf.Exp(-UnityEngine.Time.deltaTime * 10f));
            _relic.transform.localScale = UnityEngine.Vector3.one * 0.75f;
        }
    }

    /// <summary>
    /// A warm light in front of the champion while they rise on their platform, fading out
    /// as the podium lights come up.
    /// </summary>
    private void ChampionKeyLight(DungeonScene scene, CeremonyEntrant? champion, float amount)
    {
        // Below 0.01 of amount, or with no champion or no dungeon root, the light is disabled but
        // kept.
        if (champion == null || amount <= 0.01f || DungeonWorld.Root == null)
        {
            if (_championLight != null)
            {
                _championLight.enabled = false;
            }

            return;
        }

        // Created once under the dungeon root as a warm, shadowless point light of range 8.
        if (_championLight == null)
        {
            UnityEngine.GameObject light = new UnityEngine.GameObject("UCA_ChampionLight");
            light.transform.SetParent(DungeonWorld.Root.transform, false);
            _championLight = light.AddComponent<UnityEngine.Light>();
            _championLight.type = UnityEngine.LightType.Point;
            _championLight.color = new UnityEngine.Color(1f, 0.86f, 0.62f);
            _championLight.range = 8f;
            _championLight.shadows = UnityEngine.LightShadows.None;
        }

        UnityEngine.Vector3 figure = TopOf(scene, champion.Id);
        UnityEngine.Vector3 toAltar = W(DungeonLayout.Altar) - figure;
        toAltar.y = 0;
        toAltar = toAltar.sqrMagnitude < 0.01f ? UnityEngine.Vector3.forward : toAltar.normalized;
        // Placed 2.2 toward the altar from the champion and 3 up, so it lights the figure from the
        // front. Its intensity is 5 times the amount.
        _championLight.transform.position = figure + toAltar * 2.2f + UnityEngine.Vector3.up * 3f;
        _championLight.intensity = 5f * amount;
        _championLight.enabled = true;
    }

    /// <summary>The golden line from the north door to the champion.</summary>
    private void Stream(DungeonScene scene, CeremonyEntrant? champion, float amount)
    {
        // Below 0.01 of amount, or with no champion, the line is disabled but kept.
        if (champion == null || amount <= 0.01f)
        {
            if (_stream != null)
            {
                _stream.enabled = false;
            }

            return;
        }

        // Created once, with 24 points in world space. It keeps its default material when no glow
        // material is available.
        if (_stream == null)
        {
            UnityEngine.GameObject obj = new UnityEngine.GameObject("UCA_GoldenStream");
            obj.transform.SetParent(DungeonWorld.Root.transform, false);
            _stream = obj.AddComponent<UnityEngine.LineRenderer>();
            _stream.positionCount = 24;
            _stream.useWorldSpace = true;
            _stream.textureMode = UnityEngine.LineTextureMode.Stretch;
            _stream.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _stream.receiveShadows = false;

            UnityEngine.Material material = DungeonMaterials.Glow(DungeonMaterials.SoftDot);
            if (material != null)
            {
                _stream.sharedMaterial = material;
            }
        }

        _stream.enabled = true;

        UnityEngine.Vector3 from = W(DungeonLayout.NorthDoor, 3.2f);
        UnityEngine.Vector3 to = TopOf(scene, champion.Id) + UnityEngine.Vector3.up * 1.2f;
        // Points run from 3.2 above the north door to 1.2 above the champion's feet. They arc 2.5
        // up at the middle, with a travelling wobble that fades to nothing at the champion's end.
        for (int i = 0; i < _stream.positionCount; i++)
        {
            float t = (float)i / (_stream.positionCount - 1);
            float wobble = UnityEngine.Mathf.Sin(t * 9f - UnityEngine.Time.time * 6f) * 0.25f * (1f - t);
            _stream.SetPosition(i, UnityEngine.Vector3.Lerp(from, to, t) + UnityEngine.Vector3.up * (UnityEngine.Mathf.Sin(t * UnityEngine.Mathf.PI) * 2.5f + wobble));
        }

        // Width and alpha grow with the amount. The champion's end keeps 60 percent of the door
        // end's alpha.
        _stream.widthMultiplier = 0.9f * amount;
        UnityEngine.Color color = new UnityEngine.Color(1f, 0.78f, CeremonyDirector.TurnSeconds, 0.85f * amount);
        _stream.startColor = color;
        _stream.endColor = new UnityEngine.Color(color.r, color.g, color.b, color.a * 0.6f);
    }

    /// <summary>A one-shot burst of particles, scaled by the effects setting and destroyed after three seconds.</summary>
    private static void Burst(UnityEngine.Vector3 position, UnityEngine.Color color, int count, float size)
    {
        // Strength is the effects setting as a fraction of 100, so at 50 a 30-particle burst emits
        // 15. Nothing is made at zero strength or without a material or dungeon root.
        float strength = UnityEngine.Mathf.Clamp01(ClientSettings.Store.Get(UcaSettings.Ceremony.Effects) / 100f);
        UnityEngine.Material material = DungeonMaterials.ParticleGlow();
        if (strength <= 0.01f || material == null || DungeonWorld.Root == null)
        {
            return;
        }

        UnityEngine.GameObject obj = new UnityEngine.GameObject("UCA_Burst");
        obj.transform.SetParent(DungeonWorld.Root.transform, false);
        obj.transform.position = position;

        UnityEngine.ParticleSystem ps = obj.AddComponent<UnityEngine.ParticleSystem>();
        // The system is stopped and its emission disabled, so the only particles are those from
        // the single Emit call below.
        ps.Stop(true, UnityEngine.ParticleSystemStopBehavior.StopEmittingAndClear);

        UnityEngine.ParticleSystem.MainModule main = ps.main;
        main.loop = false;
        main.playOnAwake = false;
        main.startLifetime = new UnityEngine.ParticleSystem.MinMaxCurve(0.6f, 1.4f);
        main.startSpeed = new UnityEngine.ParticleSystem.MinMaxCurve(1.5f, 5f);
        main.startSize = new UnityEngine.ParticleSystem.MinMaxCurve(0.08f * size, 0.25f * size);
        main.startColor = color;
        main.gravityModifier = -0.15f;
        main.simulationSpace = UnityEngine.ParticleSystemSimulationSpace.World;
        main.maxParticles = 200;

        UnityEngine.ParticleSystem.EmissionModule emission = ps.emission;
        emission.enabled = false;

        UnityEngine.ParticleSystem.ShapeModule shape = ps.shape;
        shape.shapeType = UnityEngine.ParticleSystemShapeType.Sphere;
        shape.radius = 0.4f * size;

        obj.GetComponent<UnityEngine.ParticleSystemRenderer>().sharedMaterial = material;
        // At least one particle is emitted. The object outlives the longest particle lifetime of
        // 1.4 s.
        ps.Emit(UnityEngine.Mathf.Max(1, UnityEngine.Mathf.RoundToInt(count * strength)));
        UnityEngine.Object.Destroy(obj, 3f);
    }

    // =====================================================================
    // Cues
    // =====================================================================

    private void IntroCues(IntroBeat beat, double p)
    {
        // One cue per introduction beat. Each plays only if the beat is reached within its first
        // 35 percent.
        switch (beat)
        {
            case IntroBeat.Torches:
                Cue("introTorches", "Play_UI_skill_unlock", p);
                break;
            case IntroBeat.Gate:
                Cue("introGate", "Play_UI_podBlastDoorOpen", p);
                break;
            case IntroBeat.HallTorches:
                Cue("introHall", "Play_boss_spawn_rumble", p);
                break;
            case IntroBeat.Hold:
                Cue("introDone", "Play_UI_achievementUnlock", p);
                break;
        }
    }

    private void AwardCues(AwardResult award, AwardDefinition? def, int index, AwardBeat beat, double p)
    {
        switch (beat)
        {
            case AwardBeat.Approach:
                Cue("award" + index, "Play_UI_menuClick", p);
                break;
            case AwardBeat.Reveal:
                // The award's own sound plays at the reveal when its definition has one, and the
                // achievement sound otherwise.
                Cue("awardWinner" + index, def?.Sound ?? "Play_UI_achievementUnlock", p);
                break;
            case AwardBeat.Present:
                Cue("awardTrophy" + index, "Play_UI_item_pickup", p);
                break;
            case AwardBeat.Result:
                Cue("awardResult" + index, "Play_UI_coin", p);
                break;
        }
    }

    private void ChampionCues(ChampionBeat beat, double p)
    {
        switch (beat)
        {
            // The drum key changes each quarter of Suspense, with progress measured within that
            // quarter. At p = 0.3 the key is drum1 with progress 0.2, so it plays.
            case ChampionBeat.Suspense when Cue("drum" + (int)(p * 4), "Play_boss_spawn_rumble", p * 4 - (int)(p * 4)):
                break;
            // The shake is set only when the door sound actually plays, not on later frames of the
            // beat.
            case ChampionBeat.Drums when Cue("door", "Play_UI_podBlastDoorOpen", p):
                _shake = 0.8f;
                break;
            case ChampionBeat.Approach:
                Cue("approach", "Play_moonBrother_phase4_itemSuck_start", p);
                break;
            case ChampionBeat.Artifact:
                Cue("artifact", "Play_moonBrother_phase4_itemSuck_end", p);
                break;
            case ChampionBeat.Crowned:
                Cue("champion", "Play_UI_achievementUnlock_enhanced", p);
                break;
        }
    }

    private void PodiumCues(PodiumBeat beat, double p, SettingsStore settings)
    {
        switch (beat)
        {
            case PodiumBeat.Podium:
                Cue("podium", "Play_UI_levelUp_player", p);
                break;
            // The guard keeps the cue key unused until 36 percent of the beat. Progress is counted
            // from there at four times speed, so the impact can sound until about 45 percent.
            case PodiumBeat.Cage when p >= 0.36 && Cue("cageImpact", "Play_UI_tripleChestShutter", (p - 0.36) * 4):
                _shake = 1f;
                break;
            case PodiumBeat.Lock:
                Cue("cageLock", "Play_UI_insufficient_funds", p);
                break;
        }
    }

    /// <summary>Plays a sound once per key, and only early in its beat.</summary>
    private bool Cue(string key, string sound, double progress)
    {
        // The key is consumed before the other checks, so a cue that is late or has no sound stays
        // silent for the rest of the ceremony. It returns true only when the sound was played.
        if (!_played.Add(key))
        {
            return false;
        }

        if (string.IsNullOrEmpty(sound) || progress > 0.35)
        {
            return false;
        }

        Play(sound, null);
        return true;
    }

    /// <summary>Plays on the local player's body when it is in the dungeon, else on the dungeon itself.</summary>
    private void Play(string sound, UnityEngine.Vector3? at)
    {
        // An effects volume of zero or less mutes every cue.
        if (ClientSettings.Store.Get(UcaSettings.Ceremony.EffectsVolume) <= 0)
        {
            return;
        }

        // The first local user's body serves as the emitter when it is inside the dungeon.
        // Otherwise the dungeon root is used, and with neither, nothing plays.
        CharacterBody? body = LocalUserManager.GetFirstLocalUser()?.cachedBody;
        UnityEngine.GameObject? emitter = body != null && body && body.IsInDungeon()
            ? body.gameObject
            : DungeonWorld.Root;
        if (emitter == null)
        {
            return;
        }

        Util.PlaySound(sound, emitter);
        Cues++;
        LastCue = sound;
    }

    /// <summary>
    /// The ceremony's music, played as an override of the stage's music; none when the
    /// music volume is zero.
    /// </summary>
    private void Music(MatchPhase phase, SettingsStore settings)
    {
        // A music volume of zero or less removes any ceremony music, leaving the stage's music.
        if (settings.Get(UcaSettings.Ceremony.MusicVolume) <= 0)
        {
            SetMusic(null);
            return;
        }

        // CeremonyTransition has no track. The introduction, awards and ranking share one track,
        // ChampionReveal has its own, and every later phase uses the ending track.
        string path = phase switch
        {
            MatchPhase.CeremonyTransition => string.Empty,
            MatchPhase.CeremonyIntroduction => "RoR2/Base/Common/MusicTrackDefs/muLogbook.asset",
            MatchPhase.AwardsPresentation => "RoR2/Base/Common/MusicTrackDefs/muLogbook.asset",
            MatchPhase.FinalRanking => "RoR2/Base/Common/MusicTrackDefs/muLogbook.asset",
            MatchPhase.ChampionReveal => "RoR2/Base/Common/MusicTrackDefs/muNone.asset",
            _ => "RoR2/Base/Common/MusicTrackDefs/muMainEndingOutroA.asset",
        };

        SetMusic(path.Length == 0 ? null : path);
    }

    private void SetMusic(string? path)
    {
        // Asking for the track already set does nothing, so the same track is not restarted every
        // frame.
        if ((path ?? string.Empty) == _musicTrack)
        {
            return;
        }

        _musicTrack = path ?? string.Empty;
        if (_music != null)
        {
            UnityEngine.Object.Destroy(_music);
            _music = null;
        }

        if (path == null)
        {
            return;
        }

        MusicTrackDef? track = GameAssets.Load<MusicTrackDef>(path);
        if (track == null)
        {
            Log.Warning($"[Ceremony] Music track {path} is missing; the stage's music keeps playing.");
            return;
        }

        // The object is created inactive and turned on only after the track and priority are set,
        // so the override is enabled with its settings in place.
        _music = new UnityEngine.GameObject("UCA_CeremonyMusic");
        _music.SetActive(false);
        MusicTrackOverride component = _music.AddComponent<MusicTrackOverride>();
        component.track = track;
        component.priority = 100;
        _music.SetActive(true);
    }

    // =====================================================================
    // Figures
    // =====================================================================

    private void HideModels(CeremonyOutcome outcome, bool hide)
    {
        // Entrants the introduction already revealed are left visible.
        foreach (CeremonyEntrant entrant in outcome.Entrants)
        {
            if (!hide || _appeared.Contains(entrant.Id))
            {
                continue; // already shown by the introduction
            }

            SetHidden(BodyOf(entrant.Id), true);
        }
    }

    private void Materialize(CeremonyOutcome outcome, DungeonScene scene, IntroBeat beat, float p)
    {
        // Entrants appear in the layout's platform order, spread from 10 to 70 percent of the
        // Platforms beat. With 4 entrants that is 0.1, 0.3, 0.5 and 0.7, and a lone entrant
        // appears at 0.2.
        IReadOnlyList<ParticipantId> ordered = DungeonLayout.PlatformOrder(outcome.Entrants.Select(e => e.Id));
        for (int i = 0; i < ordered.Count; i++)
        {
            ParticipantId id = ordered[i];
            float appears = ordered.Count <= 1 ? 0.2f : 0.1f + 0.6f * i / (ordered.Count - 1);
            bool visible = beat > IntroBeat.Platforms || (beat == IntroBeat.Platforms && p >= appears);

            CharacterBody? body = BodyOf(id);
            if (!visible)
            {
                SetHidden(body, true);
                continue;
            }

            SetHidden(body, false);
            // The burst and sound belong to an entrant's first appearance only.
            if (!_appeared.Add(id))
            {
                continue;
            }

            // Each figure appears with a burst as its platform lights up.
            if (beat == IntroBeat.Platforms)
            {
                UnityEngine.Vector3 above = TopOf(scene, id);
                Burst(above + UnityEngine.Vector3.up, new UnityEngine.Color(0.55f, 0.85f, 1f, 1f), 40, 1.1f);
                Play("Play_UI_item_pickup", above);
            }
        }
    }

    /// <summary>Hides or shows a body's model, counted once in the model's invisibility count.</summary>
    private void SetHidden(CharacterBody? body, bool hidden)
    {
        // Missing or destroyed bodies, and bodies without a CharacterModel, are ignored.
        if (body == null || !body)
        {
            return;
        }

        UnityEngine.Transform? model = body.modelLocator != null && body.modelLocator.modelTransform != null ? body.modelLocator.modelTransform : null;
        CharacterModel? character = model != null ? model.GetComponent<CharacterModel>() : null;
        if (character == null || !character)
        {
            return;
        }

        // Each model is raised at most once by this director and lowered only if it raised it,
        // never below zero. Other systems' hiding is left alone.
        bool currently = _hidden.ContainsKey(character);
        if (hidden && !currently)
        {
            character.invisibilityCount++;
            _hidden[character] = true;
        }
        else if (!hidden && currently)
        {
            character.invisibilityCount = Math.Max(0, character.invisibilityCount - 1);
            _hidden.Remove(character);
        }
    }

    /// <summary>Shows every model the director has hidden.</summary>
    private void ShowAllModels()
    {
        if (_hidden.Count == 0)
        {
            return;
        }

        // Iterates over a copy of the keys. A destroyed model is skipped, but it is still dropped
        // by the Clear.
        foreach (CharacterModel model in _hidden.Keys.ToList())
        {
            if (model)
            {
                model.invisibilityCount = Math.Max(0, model.invisibilityCount - 1);
            }
        }

        _hidden.Clear();
    }

    private UnityEngine.Texture2D IconFor(string awardId, AwardDefinition? def)
    {
        // A 256-pixel icon is built once per award id. A missing definition falls back to the Extra
        // category.
        if (!_icons.TryGetValue(awardId, out UnityEngine.Texture2D? tex))
        {
            tex = DungeonMaterials.ToTexture(TrophyIcons.Award(awardId, def?.Category ?? AwardCategory.Extra, 256), "UCA_Award_" + awardId);
            _icons[awardId] = tex;
        }

        return tex;
    }
}
