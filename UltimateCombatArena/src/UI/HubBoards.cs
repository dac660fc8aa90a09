/*
 * Builds and keeps up the hub's in-world screens on one host object. Every half second, or on
 * RefreshNow, Tick checks whether the active mode's hub root has changed; when it has, Drop tears
 * everything down and Build makes the stand, participants board, duel board and dummy readout
 * again. Each tick then hands the client's latest LiveBoardMessage, and the latest bets, to the
 * boards. They re-lay their widgets and return a plain-text summary that lands in the static text
 * properties. Damage notifications are hooked only while a stand exists; hits on the dummy feed a
 * DamageMeter and redraw its screen at once, while Update animates the stand's strips and crystals
 * every frame.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RoR2;
using TMPro;
using UltimateCombatArena.Arenas;
using UltimateCombatArena.Core.Betting;
using UltimateCombatArena.Core.Configuration;
using UltimateCombatArena.Core.Match;
using UltimateCombatArena.Endgame;
using UltimateCombatArena.GameModes;
using UltimateCombatArena.Match;
using UltimateCombatArena.Networking;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace UltimateCombatArena.UI;

/// <summary>
/// Screens that exist only in the hub: the participants board itself and the damage dummy readout.
///
/// The boards are ordinary in-world UI — a canvas on a buildable — so they survive restarts,
/// look identical for every player and need no entity technology. They do nothing but read
/// published state and re-lay it out: leaving the hub tears them down, and because nothing here
/// computes anything, nothing here can disagree with what a client displays.
/// </summary>
internal sealed class HubBoards : MonoBehaviour
{
    /// <summary>
    /// The one component, set by Install; every static accessor reads through it and yields empty,
    /// zero or default values until Install has run.
    /// </summary>
    private static HubBoards _instance;

    /// <summary>
    /// Board wrappers whose Root canvases make up Objects; Drop destroys these together with the
    /// stand roots in _built.
    /// </summary>
    private readonly List<ParticipantsBoard> _participants = new List<ParticipantsBoard>();
    private readonly List<DuelBoard> _duels = new List<DuelBoard>();
    private readonly List<GameObject> _built = new List<GameObject>();
    /// <summary>
    /// Strips and crystals collected while the stand was built; Animate does nothing while this is
    /// null, that is before Build and after Drop.
    /// </summary>
    private StandParts _parts;
    /// <summary>
    /// Hits recorded on the dummy; Drop resets it, so a rebuilt hub starts with an empty readout.
    /// </summary>
    private readonly DamageMeter _meter = new DamageMeter();
    /// <summary>
    /// One property block reused for every strip tint on every frame, instead of a new one per
    /// call.
    /// </summary>
    private readonly MaterialPropertyBlock _block = new MaterialPropertyBlock();
    private DummyScreen _dummyScreen;
    /// <summary>
    /// The hub root the current screens were built for; Tick compares it by reference to spot a new
    /// or vanished hub.
    /// </summary>
    private GameObject _hubRoot;
    private GameObject _dummyObject;
    /// <summary>
    /// Network id of the dummy last published; when the board publishes a different one, FindDummy
    /// clears the cached object.
    /// </summary>
    private uint _dummyId;
    /// <summary>
    /// Guards Subscribe so the damage handler is added at most once and removed only after it was
    /// added.
    /// </summary>
    private bool _subscribed;
    /// <summary>
    /// Countdown in unscaled seconds to the next Tick; zero or below means the next Update ticks.
    /// </summary>
    private float _refresh;

    /// <summary>
    /// Last text each board returned; Drop does not clear these, so they keep the final content
    /// until a later build overwrites them.
    /// </summary>
    public static string ParticipantsText { get; private set; } = string.Empty;
    public static string DuelText { get; private set; } = string.Empty;
    public static string DummyText { get; private set; } = string.Empty;

    /// <summary>How many screens are live and showing something — the bare minimum for a test to verify.</summary>
    public static int Count => _instance == null ? 0 : _instance._participants.Count + _instance._duels.Count;

    /// <summary>
    /// Counts ticks that reached the board refresh; ticks that find no hub return before the
    /// increment.
    /// </summary>
    public static int Refreshes { get; private set; }
    /// <summary>
    /// Null anywhere in the chain, no instance or no stand, reads as zero pieces.
    /// </summary>
    public static int StandPieces => _instance?._parts?.Pieces ?? 0;
    public static int DummyHits => _instance?._meter.Hits ?? 0;

    /// <summary>
    /// Reads one attacker's figures at the current game time; default reading when nothing is
    /// installed.
    /// </summary>
    public static MeterReading DummyReadingOf(string attacker) =>
        _instance?._meter.ReadFor(attacker, Time.time) ?? default;

    /// <summary>The dummy as the server sees it — used by tests, not gameplay.</summary>
    public static GameObject DummyObject => _instance != null && _instance._dummyObject != null && _instance._dummyObject
        ? _instance._dummyObject
        : null;

    /// <summary>Every light, screen and frame the boards put in the hub — tests check these are chrome, not entities.</summary>
    public static IEnumerable<GameObject> Objects => _instance == null
        ? Enumerable.Empty<GameObject>()
        : _instance._participants.Select(b => b.Root).Concat(_instance._duels.Select(b => b.Root)).Where(o => o);

    /// <summary>The whole stand — screens plus trim, crystals and stripes; for tests only.</summary>
    public static IEnumerable<GameObject> Furniture =>
        _instance == null ? Enumerable.Empty<GameObject>() : _instance._built.Where(o => o);

    /// <summary>
    /// 1000 x 600 px at 0.013 gives a 13 x 7.8 unit main board; the dummy screen, 720 x 340 px at
    /// 0.01, comes out 7.2 x 3.4.
    /// </summary>
    private const float Scale = 0.013f;          // world units per canvas pixel
    private const float Width = 1000f, Height = 600f;
    private const float DummyScale = 0.01f;
    private const float DummyWidth = 720f, DummyHeight = 340f;

    private static readonly Color Green = new Color(0.47f, 0.83f, 0.31f, 1f);
    private static readonly Color Red = new Color(0.91f, 0.33f, 0.25f, 1f);
    private static readonly Color Farm = new Color(0.61f, 0.81f, 0.91f, 1f);
    /// <summary>
    /// Side colours shared by the duel names and the pot share bar.
    /// </summary>
    internal static readonly Color ColorA = new Color(0.36f, 0.64f, 1f, 1f);
    internal static readonly Color ColorB = new Color(1f, 0.45f, 0.32f, 1f);
    private static readonly Color ScreenBack = new Color(0.035f, 0.04f, 0.055f, 0.98f);

    /// <summary>
    /// Adds the component only once; a later call, even with another host, leaves the first
    /// instance in place.
    /// </summary>
    public static void Install(GameObject host)
    {
        if (_instance == null) { _instance = host.AddComponent<HubBoards>(); }
    }

    /// <summary>
    /// Ticks immediately; since Tick resets the countdown to 0.5 s, the next regular tick follows
    /// half a second later.
    /// </summary>
    public static void RefreshNow()
    {
        if (_instance != null) { _instance._refresh = 0f; _instance.Tick(); }
    }

    /// <summary>
    /// Animation runs every frame, while rebuild and refresh run only when the countdown expires.
    /// Unscaled time keeps the boards refreshing when the game's time scale is slowed or stopped.
    /// </summary>
    private void Update()
    {
        Animate();
        _refresh -= Time.unscaledDeltaTime;
        if (_refresh > 0f) { return; }
        Tick();
    }

    /// <summary>
    /// Unhooks the damage handler so a destroyed component stops receiving notifications.
    /// </summary>
    private void OnDestroy() => Subscribe(false);

    private void Tick()
    {
        // Reset before any work, so a forced Tick also pushes the scheduled one back by a full
        // half second.
        _refresh = 0.5f;
        // No hub unless the mode is active, and a destroyed root counts as no root.
        ArenaInstance hub = UcaMode.IsActive ? ArenaWorld.Hub : null;
        GameObject root = hub != null && hub.Root ? hub.Root : null;
        // A different root object, including none, triggers a full teardown; the same root keeps
        // the screens already built.
        if (!ReferenceEquals(root, _hubRoot))
        {
            Drop();
            _hubRoot = root;
            if (root != null) { Build(hub, root); }
        }
        // Reached whenever no hub exists; Drop can run repeatedly because every step in it copes
        // with an already-empty state.
        if (_hubRoot == null || !_hubRoot)
        {
            Drop();
            _hubRoot = null;
            return;
        }
        // Every board reads the same snapshot this tick; with one board of each kind, each static
        // text is that board's output.
        LiveBoardMessage board = ClientLiveBoard.Latest;
        foreach (ParticipantsBoard participants in _participants) { ParticipantsText = participants.Refresh(board); }
        foreach (DuelBoard duel in _duels) { DuelText = duel.Refresh(board, ClientDuelState.Bets); }
        // Runs every tick so a dummy that appears, or comes back under a new id, becomes the
        // object OnDamage compares victims against.
        FindDummy(board);
        if (_dummyScreen != null) { DummyText = _dummyScreen.Show(_meter, Time.time); }
        Refreshes++;
    }

    /// <summary>
    /// Strip alpha pulses between 0.32 and 0.92 (0.62 ± 0.30) at 1.7 radians per second, a period
    /// of about 3.7 s. Each crystal turns 35 degrees per second, set 40 degrees apart from the
    /// previous one so they don't turn in step.
    /// </summary>
    private void Animate()
    {
        if (_parts == null) { return; }
        float t = Time.time;
        Color glow = new Color(HubStand.Gold.r, HubStand.Gold.g, HubStand.Gold.b, 0.62f + 0.30f * Mathf.Sin(t * 1.7f));
        foreach (Renderer strip in _parts.Strips)
        {
            // Destroyed renderers are skipped, not removed from the list.
            if (strip) { DungeonMaterials.Tint(strip, glow, _block); }
        }
        for (int i = 0; i < _parts.Crystals.Count; i++)
        {
            Transform crystal = _parts.Crystals[i];
            if (crystal) { crystal.localRotation = Quaternion.Euler(0f, t * 35f + i * 40f, 0f); }
        }
    }

    /// <summary>
    /// The object list is copied with ToList before destroying, because Objects and Furniture are
    /// lazy queries over the lists cleared below. Unity's Destroy takes effect at the end of the
    /// frame.
    /// </summary>
    private void Drop()
    {
        Subscribe(false);
        foreach (GameObject o in Objects.Concat(Furniture).ToList()) { Destroy(o); }
        _participants.Clear();
        _duels.Clear();
        _built.Clear();
        _parts = null;
        _dummyScreen = null;
        _dummyObject = null;
        _dummyId = 0;
        // Clearing the meter means hits from a previous hub never show on the next dummy's screen.
        _meter.Reset();
    }

    /// <summary>
    /// The stand comes first because both main screens and the title are parented to it; far is the
    /// hub template's depth, handed to every layout helper. The participants board takes screen
    /// slot -1 and the duel board slot 1.
    /// </summary>
    private void Build(ArenaInstance hub, GameObject root)
    {
        float far = (float)ArenaWorld.HubTemplate.SizeZ;
        _parts = new StandParts();
        Transform stand = HubStand.BuildStand(root.transform, hub.Origin, far, _parts);
        _built.Add(stand.gameObject);
        _participants.Add(new ParticipantsBoard(ScreenCanvas("UCA_BoardParticipants", stand,
            hub.Origin + HubStand.ScreenCentre(-1, far), Quaternion.identity, Scale, Width, Height)));
        _duels.Add(new DuelBoard(ScreenCanvas("UCA_BoardDuel", stand,
            hub.Origin + HubStand.ScreenCentre(1, far), Quaternion.identity, Scale, Width, Height)));
        Title(stand, hub.Origin + HubStand.TitleCentre(far));
        // The dummy corner is its own root with its own screen, turned 180 degrees about Y so it
        // faces the opposite way from the main boards.
        Transform dummyStand = HubStand.BuildDummyCorner(root.transform, hub.Origin, far, _parts, out Vector3 screen);
        _built.Add(dummyStand.gameObject);
        _dummyScreen = new DummyScreen(ScreenCanvas("UCA_DummyScreen", dummyStand,
            hub.Origin + screen, Quaternion.Euler(0f, 180f, 0f), DummyScale, DummyWidth, DummyHeight));
        // Subscribing last means damage notifications only arrive once the dummy screen exists.
        Subscribe(true);
    }

    /// <summary>
    /// A canvas a world-unit-per-pixel screen: 1000x600 px at 0.013 is a 13 x 7.8 m board.
    /// </summary>
    private static RectTransform Canvas(string name, Transform parent, Vector3 position, Quaternion rotation, float scale, float width, float height)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        // Parented without keeping world values, then placed in world space; the scale set next is
        // relative to the parent's own scale.
        go.transform.SetParent(parent, false);
        go.transform.position = position;
        go.transform.rotation = rotation;
        go.transform.localScale = Vector3.one * scale;
        go.AddComponent<Canvas>().renderMode = RenderMode.WorldSpace;
        RectTransform rect = (RectTransform)go.transform;
        // Canvas pixels; multiplied by the local scale this gives the size in world units.
        rect.sizeDelta = new Vector2(width, height);
        return rect;
    }

    /// Every board screen sits on a hard dark plate with a thin top sheen, so
    /// the letters read against real glass instead of against whatever the arena is drawing.
    private static RectTransform ScreenCanvas(string name, Transform parent, Vector3 position, Quaternion rotation, float scale, float width, float height)
    {
        // Example at 600 px: the sheen is 108 px tall and centred 246 px up, so it spans 192 to
        // 300 and sits flush with the top edge.
        RectTransform rect = Canvas(name, parent, position, rotation, scale, width, height);
        UiKit.Image("Back", rect, new Vector2(width, height), Vector2.zero, ScreenBack);
        UiKit.Image("Sheen", rect, new Vector2(width, height * 0.18f), new Vector2(0f, height * 0.41f),
            new Color(1f, 0.85f, 0.5f, 0.035f));
        return rect;
    }

    private static void Title(Transform stand, Vector3 position)
    {
        // 2400 x 110 px at 0.012 spans 28.8 x 1.32 world units. The text is set once here and
        // never refreshed.
        RectTransform rect = Canvas("UCA_StandTitle", stand, position, Quaternion.identity, 0.012f, 2400f, 110f);
        TextMeshProUGUI text = Line("Title", rect, 2400f, 110f, Vector2.zero, 84f, TextAlignmentOptions.Center, FontStyles.Bold);
        text.text = Language.GetString("UCA_STAND_TITLE");
        text.color = UiKit.Gold;
        text.characterSpacing = 24f;
    }

    /// <summary>
    /// Matching state returns early, so repeated calls from Drop and OnDestroy never unhook a
    /// handler twice.
    /// </summary>
    private void Subscribe(bool on)
    {
        if (on == _subscribed) { return; }
        _subscribed = on;
        if (on) { GlobalEventManager.onClientDamageNotified += OnDamage; }
        else { GlobalEventManager.onClientDamageNotified -= OnDamage; }
    }

    /// <summary>
    /// A missing board or a zero id means no dummy, and a changed id drops the cached object. The
    /// lookup repeats every tick until the object exists locally, and Configure runs on each
    /// successful lookup. KeepSmall is called every tick with whatever was found, null included.
    /// </summary>
    private void FindDummy(LiveBoardMessage board)
    {
        uint id = board?.Dummy ?? 0;
        if (id != _dummyId) { _dummyId = id; _dummyObject = null; }
        if (id == 0) { return; }
        if (_dummyObject == null || !_dummyObject)
        {
            _dummyObject = ClientScene.FindLocalObject(new NetworkInstanceId(id));
            CharacterBody body = _dummyObject != null && _dummyObject ? _dummyObject.GetComponent<CharacterBody>() : null;
            if (body != null && body) { TrainingDummy.Configure(body); }
        }
        TrainingDummy.KeepSmall(_dummyObject);
    }

    /// <summary>
    /// Only notifications whose victim is exactly the cached dummy object reach the meter; the
    /// screen is redrawn at once rather than on the next tick.
    /// </summary>
    private void OnDamage(DamageDealtMessage message)
    {
        if (message == null || _dummyObject == null || !_dummyObject || !message.victim || !ReferenceEquals(message.victim, _dummyObject)) { return; }
        _meter.Record(Time.time, message.damage, AttackerName(message.attacker), message.crit);
        if (_dummyScreen != null) { DummyText = _dummyScreen.Show(_meter, Time.time); }
    }

    /// <summary>Who gets the credit for a hit: minions are followed up to their owner, at most eight links.</summary>
    private static string AttackerName(GameObject attacker)
    {
        // Returns "?" when the attacker is already gone.
        if (attacker == null || !attacker) { return "?"; }
        CharacterBody body = attacker.GetComponent<CharacterBody>();
        CharacterMaster master = body ? body.master : null;
        // At most eight owner links are followed, so a chain of owners that loops back on itself
        // cannot stall the loop.
        for (int i = 0; i < 8 && master != null && master.minionOwnership && master.minionOwnership.ownerMaster; i++)
        {
            master = master.minionOwnership.ownerMaster;
        }
        CharacterBody ownerBody = master != null && master ? master.GetBody() : null;
        // Uses the attacker itself when the top master has no live body.
        GameObject source = ownerBody != null && ownerBody ? ownerBody.gameObject : attacker;
        NetworkIdentity identity = source.GetComponent<NetworkIdentity>();
        // Zero means no network identity; only a non-zero id is looked up among the published
        // entries.
        uint netId = identity ? identity.netId.Value : 0;
        LiveEntry entry = netId == 0 ? null : ClientLiveBoard.Latest?.Entries.FirstOrDefault(e => e.Body == netId);
        // The board's published name wins; otherwise the game's own body name for the source.
        if (entry != null && entry.Name.Length > 0) { return entry.Name; }
        return Util.GetBestBodyName(source);
    }

    // -- widgets -------------------------------------------------------------

    private sealed class HealthBar
    {
        /// <summary>
        /// Track, fill and label drawn over one another at the same position; _left and _width
        /// record the track's span so Show can size the fill.
        /// </summary>
        private readonly Image _back;
        private readonly Image _fill;
        private readonly TextMeshProUGUI _text;
        private float _left;
        private float _width;

        public HealthBar(Transform parent, string name)
        {
            _back = UiKit.Image(name, parent, Vector2.zero, Vector2.zero, new Color(1f, 1f, 1f, 0.10f));
            // The fill pivots on its left edge, so changing its width grows it rightwards from
            // _left.
            _fill = UiKit.Image(name + "Fill", parent, Vector2.zero, Vector2.zero, Green);
            _fill.rectTransform.pivot = new Vector2(0f, 0.5f);
            _text = UiKit.Text(name + "Text", parent, Vector2.zero, Vector2.zero, 20f, FontStyles.Bold);
        }

        /// <summary>
        /// Example: centre -40 and width 260 put _left at -170. Only the fill's height changes
        /// here; its width is left to Show.
        /// </summary>
        public void Place(float centreX, float y, float width, float height, float fontSize)
        {
            _left = centreX - width / 2f;
            _width = width;
            _back.rectTransform.anchoredPosition = new Vector2(centreX, y);
            _back.rectTransform.sizeDelta = new Vector2(width, height);
            _fill.rectTransform.anchoredPosition = new Vector2(_left, y);
            _fill.rectTransform.sizeDelta = new Vector2(_fill.rectTransform.sizeDelta.x, height);
            _text.rectTransform.anchoredPosition = new Vector2(centreX, y);
            _text.rectTransform.sizeDelta = new Vector2(width, height + 8f);
            _text.fontSize = fontSize;
        }

        /// <param name="visible">False while a participant has no body to report on.</param>
        public string Show(int health, int max, bool visible)
        {
            _back.gameObject.SetActive(visible);
            _fill.gameObject.SetActive(visible && max > 0);
            _text.gameObject.SetActive(visible);
            if (!visible) { return string.Empty; }
            float ratio = max > 0 ? Mathf.Clamp01(health / (float)max) : 0f;
            _fill.color = HealthColor(ratio);
            _fill.rectTransform.sizeDelta = new Vector2(_width * ratio, _fill.rectTransform.sizeDelta.y);
            string text = max > 0 ? Number(health) + " / " + Number(max) : "—";
            _text.text = text;
            return text;
        }
    }

    /// <summary>
    /// The participants screen: a title, four column headers and a fixed pool of 16 rows, filled
    /// from the board entries on each refresh.
    /// </summary>
    private sealed class ParticipantsBoard
    {
        private const int MaxRows = 16;
        /// The rows a screenful are made out of, fitted into a band that stops
        /// above the bottom edge — this screen is lower on its stand than the room's
        /// readouts, and rows that run off the bezel are rows nobody reads.
        private const float RowsTop = 200f;
        /// <summary>
        /// Rows fill downward from RowsTop; 200 - 485 = -285, which leaves the last row 15 px above
        /// the canvas's bottom edge at -300.
        /// </summary>
        private const float RowsHeight = 485f;
        private readonly TextMeshProUGUI _empty;
        private readonly List<Row> _rows = new List<Row>();

        public GameObject Root { get; }

        /// <summary>
        /// All rows are made once here and later only moved and toggled, so refreshing builds no UI
        /// objects; the title at 258 and headers at 218 sit above RowsTop.
        /// </summary>
        public ParticipantsBoard(RectTransform root)
        {
            Root = root.gameObject;
            Transform t = root;
            TextMeshProUGUI title = Line("Title", t, 900f, 50f, new Vector2(0f, 258f), 40f, TextAlignmentOptions.Center, FontStyles.Bold);
            title.text = Language.GetString("UCA_BOARD_PLAYERS_TITLE");
            title.color = UiKit.Gold;
            title.characterSpacing = 8f;
            Header(t, "UCA_BOARD_COL_PLAYER", -330f, 280f, TextAlignmentOptions.Left);
            Header(t, "UCA_BOARD_COL_HEALTH", -40f, 260f, TextAlignmentOptions.Center);
            Header(t, "UCA_BOARD_COL_LIVES", 140f, 90f, TextAlignmentOptions.Center);
            Header(t, "UCA_BOARD_COL_STATUS", 342f, 300f, TextAlignmentOptions.Left);
            for (int i = 0; i < MaxRows; i++) { _rows.Add(new Row(t, i)); }
            _empty = Line("Empty", t, 900f, 60f, new Vector2(0f, 0f), 30f, TextAlignmentOptions.Center);
            _empty.color = UiKit.TextMuted;
        }

        /// <summary>
        /// Headers use the same x and width as the matching row cells, so columns line up.
        /// </summary>
        private static void Header(Transform t, string token, float x, float width, TextAlignmentOptions alignment)
        {
            TextMeshProUGUI text = Line(token, t, width, 28f, new Vector2(x, 218f), 20f, alignment);
            text.text = Language.GetString(token);
            text.color = UiKit.TextMuted;
        }

        public string Refresh(LiveBoardMessage board)
        {
            // With no board or no entries every row is hidden and the waiting message is both
            // shown and returned.
            if (board == null || board.Entries.Count == 0)
            {
                _empty.text = Language.GetString("UCA_BOARD_WAITING");
                _rows.ForEach(r => r.Hide());
                return _empty.text;
            }
            _empty.text = string.Empty;
            // Eliminated entries sink to the bottom; within each group, most lives come first.
            // OrderBy is stable, so ties keep the server's order.
            List<LiveEntry> ordered = board.Entries.OrderBy(e => e.Activity == (byte)ParticipantActivity.Eliminated ? 1 : 0).ThenByDescending(e => e.Lives).ToList();
            /// Rows shrink to fit the band once a room fills, so a full room's
            /// entries top to bottom instead of escaping past the bezel — and the overflow
            /// line moves up onto the last row in that case.
            int shown = Mathf.Min(ordered.Count, MaxRows);
            // Example: 5 entries give 485/5 = 97, clamped to 50; 12 give about 40.4; 16 or more
            // give about 30.3. Row i is centred at RowsTop - rowHeight*(i+0.5), so the sixteenth
            // centre lands near -270.
            float rowHeight = Mathf.Clamp(RowsHeight / shown, 30f, 50f);
            List<string> text = new List<string>();
            for (int i = 0; i < _rows.Count; i++)
            {
                if (i >= shown)
                {
                    _rows[i].Hide();
                }
                else if (i == MaxRows - 1 && ordered.Count > MaxRows)
                {
                    // The note counts everyone without a row of their own: 20 entries show 15
                    // rows, and the note says 20 - 16 + 1 = 5.
                    string more = Language.GetStringFormatted("UCA_BOARD_MORE", Number(ordered.Count - MaxRows + 1));
                    _rows[i].ShowNote(more, RowsTop - rowHeight * (i + 0.5f), rowHeight);
                    text.Add(more);
                }
                else
                {
                    text.Add(_rows[i].Show(ordered[i], RowsTop - rowHeight * (i + 0.5f), rowHeight));
                }
            }
            // One line per shown row, the note included, for the static text.
            return string.Join("\n", text);
        }

        private sealed class Row
        {
            private readonly Image _stripe;
            private readonly TextMeshProUGUI _name;
            private readonly HealthBar _health;
            private readonly TextMeshProUGUI _lives;
            private readonly TextMeshProUGUI _status;

            public Row(Transform t, int index)
            {
                // Even rows get a faint stripe and odd rows a transparent one, giving alternating
                // bands.
                _stripe = UiKit.Image("Stripe" + index, t, Vector2.zero, Vector2.zero, new Color(1f, 1f, 1f, index % 2 == 0 ? 0.035f : 0f));
                _name = Line("Name" + index, t, 280f, 40f, Vector2.zero, 28f, TextAlignmentOptions.Left);
                _health = new HealthBar(t, "Health" + index);
                _lives = Line("Lives" + index, t, 90f, 40f, Vector2.zero, 28f, TextAlignmentOptions.Center, FontStyles.Bold);
                _status = Line("Status" + index, t, 300f, 40f, Vector2.zero, 24f, TextAlignmentOptions.Left);
            }

            /// <summary>
            /// Goes through HealthBar.Show so the bar's three parts are switched off together.
            /// </summary>
            public void Hide()
            {
                _stripe.gameObject.SetActive(false);
                _name.gameObject.SetActive(false);
                _health.Show(0, 0, false);
                _lives.gameObject.SetActive(false);
                _status.gameObject.SetActive(false);
            }

            /// <summary>
            /// Hides everything, then reuses only the name label, muted; Show sets the colour again
            /// when the row later holds an entry.
            /// </summary>
            public void ShowNote(string text, float y, float height)
            {
                Hide();
                Place(y, height);
                _name.gameObject.SetActive(true);
                _name.text = text;
                _name.color = UiKit.TextMuted;
            }

            /// <summary>
            /// Eliminated entries get no health bar, and the summary prints "-" in its place. Grey
            /// for eliminated takes precedence over gold for the local participant.
            /// </summary>
            public string Show(LiveEntry e, float y, float height)
            {
                Place(y, height);
                _stripe.gameObject.SetActive(true);
                _name.gameObject.SetActive(true);
                _lives.gameObject.SetActive(true);
                _status.gameObject.SetActive(true);
                ParticipantActivity activity = (ParticipantActivity)e.Activity;
                bool lost = activity == ParticipantActivity.Eliminated;
                bool local = e.Id == ClientMatchState.LocalParticipantId;
                _name.text = e.IsBot ? e.Name + " <size=70%><color=#8a8f99>" + Language.GetString("UCA_BOARD_BOT") + "</color></size>" : e.Name;
                _name.color = lost ? new Color(0.45f, 0.46f, 0.5f, 1f) : local ? UiKit.Gold : Color.white;
                string healthText = _health.Show(e.Health, e.MaxHealth, !lost);
                _lives.text = Number(e.Lives);
                _lives.color = e.Lives > 0 ? UiKit.Gold : Red;
                (string, Color) status = Status(e, activity);
                _status.text = status.Item1;
                _status.color = status.Item2;
                return e.Name + " | " + (healthText.Length > 0 ? healthText : "-") + " | " + Number(e.Lives) + " | " + status.Item1;
            }

            /// <summary>
            /// Four activities map straight to a label; otherwise no body (MaxHealth 0 or below)
            /// beats farming, and farming shows the wave out of the total waves.
            /// </summary>
            private static (string, Color) Status(LiveEntry e, ParticipantActivity activity)
            {
                switch (activity)
                {
                    case ParticipantActivity.Eliminated: return (Language.GetString("UCA_BOARD_ELIMINATED"), Red);
                    case ParticipantActivity.Dueling: return (Language.GetString("UCA_BOARD_DUELING"), new Color(1f, 0.7f, 0.35f, 1f));
                    case ParticipantActivity.FarmCleared: return (Language.GetString("UCA_BOARD_FARM_CLEARED"), Green);
                    case ParticipantActivity.FarmDied: return (Language.GetString("UCA_BOARD_FARM_DIED"), Red);
                }
                if (e.MaxHealth <= 0) { return (Language.GetString("UCA_BOARD_NO_BODY"), UiKit.TextMuted); }
                if (activity == ParticipantActivity.Farming)
                {
                    return (Language.GetStringFormatted("UCA_BOARD_FARMING", Number(e.Wave), Number(e.Waves)), Farm);
                }
                return (Language.GetString("UCA_BOARD_LOBBY"), UiKit.TextMuted);
            }

            // Every row element is named, so the computed scale reaches all of
            // them — autosizing BOUNDS every label to the rowHeight that was current when
            // each first rendered, so the overflow note's full-size text still printed after
            // its Place had shrunk the box it had to fit.
            private void Place(float y, float height)
            {
                // Font is 60% of row height: a 50 px row gets 30 px names and lives, a 31 px
                // health bar with 22.5 px text, and 25.5 px status.
                float font = height * 0.6f;
                _stripe.rectTransform.anchoredPosition = new Vector2(0f, y);
                _stripe.rectTransform.sizeDelta = new Vector2(960f, height);
                Set(_name, -330f, y, 280f, height, font);
                _health.Place(-40f, y, 260f, height * 0.62f, font * 0.75f);
                Set(_lives, 140f, y, 90f, height, font);
                Set(_status, 342f, y, 300f, height, font * 0.85f);
            }

            private static void Set(TextMeshProUGUI text, float x, float y, float width, float height, float font)
            {
                // Same x and width as the column headers, so every row stays aligned under its
                // heading.
                text.rectTransform.anchoredPosition = new Vector2(x, y);
                text.rectTransform.sizeDelta = new Vector2(width, height);
                text.fontSizeMax = font;
                text.fontSize = font;
            }
        }
    }

    /// <summary>
    /// The duel screen: the featured pair side by side, a share bar for the betting pot, each
    /// side's bettors, and the pairs still to come.
    /// </summary>
    private sealed class DuelBoard
    {
        /// <summary>
        /// Bettor lines per side, the last of them possibly an overflow note.
        /// </summary>
        private const int MaxBettors = 6;

        private readonly TextMeshProUGUI _title;
        private readonly TextMeshProUGUI _sub;
        private readonly GameObject _view;
        private readonly Side _a;
        private readonly Side _b;
        private readonly Image _shareA;
        private readonly Image _shareB;
        private readonly TextMeshProUGUI _bets;
        private readonly TextMeshProUGUI _later;
        private readonly TextMeshProUGUI _empty;

        public GameObject Root { get; }

        /// <summary>
        /// Everything under _view is hidden together when no duel is featured; title, subtitle and
        /// the empty message sit on the root. The share bars start at half each: A pivoted left
        /// from -450 and B pivoted right from 450, meeting in the middle.
        /// </summary>
        public DuelBoard(RectTransform root)
        {
            Root = root.gameObject;
            _title = Line("Title", root, 900f, 50f, new Vector2(0f, 258f), 40f, TextAlignmentOptions.Center, FontStyles.Bold);
            _title.color = UiKit.Gold;
            _title.characterSpacing = 8f;
            _sub = Line("Sub", root, 900f, 30f, new Vector2(0f, 218f), 22f, TextAlignmentOptions.Center);
            _sub.color = UiKit.TextMuted;
            _view = UiKit.Rect("View", root, new Vector2(Width, Height), Vector2.zero).gameObject;
            Transform view = _view.transform;
            _a = new Side(view, -250f, ColorA); _b = new Side(view, 250f, ColorB);
            TextMeshProUGUI vs = Line("Vs", view, 120f, 60f, new Vector2(0f, 160f), 48f, TextAlignmentOptions.Center, FontStyles.Bold);
            vs.text = "VS";
            vs.color = UiKit.WithAlpha(UiKit.Gold, 0.85f);
            // The smash bar is the two players' share of the pot, drawn from the centre out.
            UiKit.Image("ShareBack", view, new Vector2(900f, 16f), new Vector2(0f, 40f), new Color(1f, 1f, 1f, 0.08f));
            _shareA = UiKit.Image("ShareA", view, new Vector2(450f, 16f), new Vector2(-450f, 40f), ColorA);
            _shareA.rectTransform.pivot = new Vector2(0f, 0.5f);
            _shareB = UiKit.Image("ShareB", view, new Vector2(450f, 16f), new Vector2(450f, 40f), ColorB);
            _shareB.rectTransform.pivot = new Vector2(1f, 0.5f);
            _bets = Line("Bets", view, 900f, 30f, new Vector2(0f, -238f), 22f, TextAlignmentOptions.Center);
            _later = Line("Later", view, 900f, 30f, new Vector2(0f, -272f), 20f, TextAlignmentOptions.Center);
            _later.color = UiKit.TextMuted;
            _empty = Line("Empty", root, 900f, 80f, Vector2.zero, 32f, TextAlignmentOptions.Center);
            _empty.color = UiKit.TextMuted;
            _empty.enableWordWrapping = true;
        }

        public string Refresh(LiveBoardMessage board, BetsMessage bets)
        {
            SettingsStore settings = ClientSettings.Store;
            bool duelsOn = settings.Get(UcaSettings.General.DuelsEnabled);
            // A round counts only when the published duel round is the current round and has
            // pairs; Featured then gives an index into the pairs, or a negative value for none.
            bool roundOn = board != null && board.DuelRound == board.Round && board.PairA.Count > 0;
            int featured = roundOn ? DuelBoardRules.Featured(board.PairA.Count, board.DuelsStarted, board.DuelRunning) : -1;
            if (featured < 0)
            {
                _title.text = Language.GetString("UCA_BOARD_DUEL_TITLE");
                _sub.text = string.Empty;
                _view.SetActive(false);
                // Message precedence: no board, duels turned off in settings, this round's duels
                // done, otherwise no duel.
                _empty.text = Language.GetString(board == null ? "UCA_BOARD_WAITING" : !duelsOn ? "UCA_BOARD_NO_DUELS" : roundOn ? "UCA_BOARD_DUELS_DONE" : "UCA_BOARD_NO_DUEL");
                return _title.text + " | " + _empty.text;
            }
            _empty.text = string.Empty;
            _view.SetActive(true);
            int idA = board.PairA[featured];
            int idB = board.PairB[featured];
            // Shown as running only when a duel is running and the featured pair is the one
            // started most recently; otherwise it is billed as next.
            bool running = board.DuelRunning && featured == board.DuelsStarted - 1;
            _title.text = Language.GetString(running ? "UCA_BOARD_DUEL_NOW" : "UCA_BOARD_DUEL_NEXT");
            // Round, the featured pair's 1-based position, and the number of pairs.
            _sub.text = Language.GetStringFormatted("UCA_BOARD_DUEL_NUMBER", Number(board.DuelRound), Number(featured + 1), Number(board.PairA.Count));
            // The book is the live settings in both directions: a host can switch betting off mid-match,
            // and whatever the server last sent has to stop showing once the setting says otherwise.
            BetRules rules = BetBook.RulesFromSettings(settings);
            // The bets entry has to match round, index and both ids, so a stale or reshuffled
            // pairing shows no betting at all.
            DuelBetsEntry entry = rules.Enabled && bets != null && bets.Round == board.DuelRound
                ? bets.Duels.FirstOrDefault(d => d.Index == featured && d.IdA == idA && d.IdB == idB) : null;
            long onA = entry != null ? entry.TotalA : 0L;
            long onB = entry != null ? entry.TotalB : 0L;
            // A's share in percent drives the bar: 40 gives A 360 px and B 540 px of the 900.
            int share = DuelBoardRules.ShareOfA(onA, onB);
            _shareA.rectTransform.sizeDelta = new Vector2(900 * share / 100f, 16f);
            _shareB.rectTransform.sizeDelta = new Vector2(900f - 900 * share / 100f, 16f);
            // With an empty pot both halves turn a faint translucent white.
            _shareA.color = onA + onB > 0 ? ColorA : new Color(1f, 1f, 1f, 0.15f);
            _shareB.color = onA + onB > 0 ? ColorB : new Color(1f, 1f, 1f, 0.15f);
            // Only bets on the featured duel, and only when a matching entry exists.
            List<PlacedBet> placed = entry != null ? bets.Bets.Where(b => b.Duel == featured).ToList() : new List<PlacedBet>();
            // Each side receives its own pot first and the other's second; B's share is the
            // remainder, 100 - share.
            string nameA = _a.Show(board, idA, entry?.NameA ?? string.Empty, rules, entry != null, onA, onB, share, placed.Where(b => b.Pick == idA));
            string nameB = _b.Show(board, idB, entry?.NameB ?? string.Empty, rules, entry != null, onB, onA, 100 - share, placed.Where(x => x.Pick == idB));
            // Settings off beats everything; with an entry the text says whether betting is open
            // or closed, and it is empty otherwise.
            _bets.text = !rules.Enabled
                ? Language.GetString("UCA_BETS_DISABLED")
                : entry == null ? string.Empty : (entry.Open ? "<color=#77d34f>" + Language.GetString("UCA_BOARD_BETS_OPEN") + "</color>" : Language.GetString("UCA_BOARD_BETS_CLOSED"));
            // Every pair after the featured one, in published order, named through the board and
            // falling back to "#" plus the id.
            List<string> coming = new List<string>();
            for (int i = featured + 1; i < board.PairA.Count; i++)
            {
                coming.Add(NameOf(board, board.PairA[i], string.Empty) + " vs " + NameOf(board, board.PairB[i], string.Empty));
            }
            _later.text = coming.Count > 0 ? Language.GetStringFormatted("UCA_BOARD_LATER", string.Join(", ", coming)) : string.Empty;
            return _title.text + " | " + nameA + " vs " + nameB + " | " + _bets.text;
        }

        /// <summary>
        /// One duel side, anchored at the given x; its layout is fixed once and only text,
        /// visibility and the health bar change.
        /// </summary>
        private sealed class Side
        {
            private readonly TextMeshProUGUI _name;
            private readonly HealthBar _health;
            private readonly TextMeshProUGUI _lives;
            private readonly TextMeshProUGUI _total;
            private readonly TextMeshProUGUI _payout;
            private readonly TextMeshProUGUI _bettors;

            public Side(Transform v, float x, Color color)
            {
                _name = Line("Name", v, 400f, 56f, new Vector2(x, 160f), 44f, TextAlignmentOptions.Center, FontStyles.Bold);
                _name.color = color;
                _health = new HealthBar(v, "Health");
                _health.Place(x, 112f, 380f, 26f, 20f);
                _lives = Line("Lives", v, 400f, 28f, new Vector2(x, 80f), 22f, TextAlignmentOptions.Center);
                _lives.color = UiKit.TextMuted;
                _total = Line("Total", v, 420f, 32f, new Vector2(x, 2f), 26f, TextAlignmentOptions.Center, FontStyles.Bold);
                _payout = Line("Payout", v, 420f, 26f, new Vector2(x, -28f), 20f, TextAlignmentOptions.Center);
                _payout.color = UiKit.TextMuted;
                _bettors = UiKit.Text("Bettors", v, new Vector2(400f, 180f), new Vector2(x, -132f), 22f, FontStyles.Normal, TextAlignmentOptions.Top);
                _bettors.lineSpacing = 4f;
            }

            /// <summary>
            /// With no entry for the id the health bar is hidden and lives read 0. Pot, payout and
            /// bettor lines appear only with a matching bets entry.
            /// </summary>
            public string Show(LiveBoardMessage board, int id, string fallback, BetRules rules, bool hasBets, long onThis, long onOther, int share, IEnumerable<PlacedBet> bets)
            {
                LiveEntry entry = board.Entries.FirstOrDefault(x => x.Id == id);
                string name = NameOf(board, id, fallback);
                _name.text = name;
                _health.Show(entry?.Health ?? 0, entry?.MaxHealth ?? 0, entry != null);
                _lives.text = Language.GetString("UCA_BOARD_COL_LIVES") + ": " + Number(entry?.Lives ?? 0);
                _total.gameObject.SetActive(hasBets);
                _payout.gameObject.SetActive(hasBets);
                _bettors.gameObject.SetActive(hasBets);
                if (!hasBets) { return name; }
                _total.text = Language.GetStringFormatted("UCA_BOARD_BETS_ON", Number(onThis), Number(share));
                // Payout is quoted for a stake of 100 on this side against the current pots.
                _payout.text = Language.GetStringFormatted("UCA_BOARD_BETS_PAYOUT", Number(BetBook.PotentialPayout(rules, 100L, onThis, onOther)));
                // Bettors sorted by amount. With more than six, the sixth line becomes a note: 9
                // bets show five names and "more" counting 9 - 6 + 1 = 4.
                List<PlacedBet> ordered = bets.OrderByDescending(b => b.Amount).ToList();
                List<string> lines = ordered.Take(MaxBettors).Select(b => NameOf(board, b.Bettor, string.Empty) + "  <color=#e5c962>$" + Number(b.Amount) + "</color>").ToList();
                if (ordered.Count > MaxBettors) { lines[MaxBettors - 1] = Language.GetStringFormatted("UCA_BOARD_MORE", Number(ordered.Count - MaxBettors + 1)); }
                _bettors.text = lines.Count > 0 ? string.Join("\n", lines) : "<color=#8a8f99>" + Language.GetString("UCA_BOARD_NO_BETS") + "</color>";
                // The count is all bets on this side, not only the lines shown.
                return name + " $" + Number(onThis) + " (" + ordered.Count + " bets)";
            }
        }
    }

    /// <summary>
    /// The dummy's damage readout: the hit that just landed plus the train's running total.
    /// </summary>
    private sealed class DummyScreen
    {
        /// <summary>
        /// Three changing lines between a fixed title and hint.
        /// </summary>
        private readonly TextMeshProUGUI _last;
        private readonly TextMeshProUGUI _series;
        private readonly TextMeshProUGUI _best;

        public DummyScreen(RectTransform root)
        {
            TextMeshProUGUI title = Line("Title", root, 680f, 50f, new Vector2(0f, 132f), 38f, TextAlignmentOptions.Center, FontStyles.Bold);
            title.text = Language.GetString("UCA_DUMMY_TITLE");
            title.color = UiKit.Gold;
            title.characterSpacing = 8f;
            _last = Line("Last", root, 680f, 64f, new Vector2(0f, 62f), 46f, TextAlignmentOptions.Center, FontStyles.Bold);
            _series = Line("Series", root, 690f, 44f, new Vector2(0f, 2f), 28f, TextAlignmentOptions.Center);
            _best = Line("Best", root, 680f, 38f, new Vector2(0f, -52f), 26f, TextAlignmentOptions.Center);
            _best.color = UiKit.TextMuted;
            TextMeshProUGUI hint = Line("Hint", root, 680f, 34f, new Vector2(0f, -126f), 20f, TextAlignmentOptions.Center);
            hint.text = Language.GetString("UCA_DUMMY_HINT");
            hint.color = UiKit.WithAlpha(UiKit.TextMuted, 0.8f);
        }

        /// <summary>
        /// Idle text until the meter has a hit. After that: the last hit with its crit mark and
        /// attacker, then the series total, seconds, per-second rate and hit count, muted once the
        /// series is no longer active, then the best hit and who landed it.
        /// </summary>
        public string Show(DamageMeter meter, float now)
        {
            MeterReading read = meter.Read(now);
            if (!read.HasHits)
            {
                _last.text = Language.GetString("UCA_DUMMY_IDLE");
                _last.color = UiKit.TextMuted;
                _series.text = string.Empty;
                _best.text = string.Empty;
                return _last.text;
            }
            string amount = Amount(read.LastHit) + (read.LastCrit ? " <color=#ff7a52>" + Language.GetString("UCA_DUMMY_CRIT") + "</color>" : string.Empty);
            _last.text = Language.GetStringFormatted("UCA_DUMMY_LAST", amount, read.Attacker);
            _last.color = Color.white;
            _series.text = Language.GetStringFormatted(read.Active ? "UCA_DUMMY_SERIES" : "UCA_DUMMY_SERIES_DONE", Amount(read.SeriesTotal), Seconds(read.SeriesSeconds), Amount(read.PerSecond), read.SeriesHits.ToString(CultureInfo.InvariantCulture));
            _series.color = read.Active ? Color.white : UiKit.TextMuted;
            _best.text = Language.GetStringFormatted("UCA_DUMMY_BEST", Amount(meter.BestHit), meter.BestBy);
            return _last.text + " | " + _series.text + " | " + _best.text;
        }
    }

    /// <summary>
    /// Rounds to a whole number, groups thousands, then swaps commas for spaces: 12345.6 becomes
    /// "12,346" and then "12 346".
    /// </summary>
    private static string Amount(double value) => Mathf.RoundToInt((float)value).ToString("N0", CultureInfo.InvariantCulture).Replace(',', ' ');
    /// <summary>
    /// One decimal with a dot whatever the player's culture: 3.14 becomes "3.1".
    /// </summary>
    private static string Seconds(double value) => value.ToString("0.0", CultureInfo.InvariantCulture);

    private static TextMeshProUGUI Line(string name, Transform parent, float width, float height, Vector2 position, float size,
        TextAlignmentOptions alignment = TextAlignmentOptions.Center, FontStyles style = FontStyles.Normal)
    {
        // Autosizing shrinks the text to at most 12 px, or to the requested size if that is
        // smaller, and an ellipsis cuts off anything that still doesn't fit.
        TextMeshProUGUI text = UiKit.Text(name, parent, new Vector2(width, height), position, size, style, alignment);
        text.enableAutoSizing = true;
        text.fontSizeMax = size;
        text.fontSizeMin = Mathf.Min(size, 12f);
        text.overflowMode = TextOverflowModes.Ellipsis;
        return text;
    }

    /// <summary>
    /// Invariant culture, so digits never pick up local separators.
    /// </summary>
    private static string Number(long value) => value.ToString(CultureInfo.InvariantCulture);

    private static Color HealthColor(float ratio)
    {
        // Above half is green, above a quarter gold, the rest red: exactly 0.5 is gold and exactly
        // 0.25 is red.
        if (ratio > 0.5f) { return Green; }
        return ratio > 0.25f ? UiKit.Gold : Red;
    }

    private static string NameOf(LiveBoardMessage board, int id, string fallback)
    {
        // Board name first, then the fallback, then "#" and the id: id 7 with no name and an empty
        // fallback gives "#7".
        LiveEntry entry = board?.Entries.FirstOrDefault(x => x.Id == id);
        if (entry != null && entry.Name.Length > 0) { return entry.Name; }
        return fallback.Length > 0 ? fallback : "#" + Number(id);
    }
}
