/*
 * Turns server chest-offer messages into an on-screen reveal and a card pick, while the server
 * decides every result. A single host object is created on the first message, kept across scene
 * loads, and read by all the static accessors. A Purchase message starts a reveal. A Reroll reply
 * either restarts the reveal or shows a failure. A Picked message confirms a choice. Update runs
 * the state machine Idle → Spinning → Choosing → Picked → Fading → Idle on unscaled time, and
 * _time restarts at each transition. Clicks only send requests and set _waiting; the server's
 * reply alone moves the display on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using RoR2.UI;
using TMPro;
using UltimateCombatArena.Chests;
using UltimateCombatArena.Core.Chests;
using UltimateCombatArena.Networking;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UltimateCombatArena.UI
{
    /// <summary>
    /// The chest opening performance: up to four independently timed lanes roll through item icons and
    /// settle on the server's choices, after which the player picks one card. Purely cosmetic; the
    /// results come out of the server's message.
    /// </summary>
    internal sealed class ChestOpening : MonoBehaviour
    {
        /// <summary>The spin entrance; turning it off skips straight to the cards.</summary>
        public static bool Enabled { get; set; } = true;

        /// <summary>
        /// Idle means nothing is shown; Picked holds the confirmed card on screen until Fading
        /// hides the whole overlay.
        /// </summary>
        private enum State
        {
            Idle,
            Spinning,
            Choosing,
            Picked,
            Fading
        }

        // Reel geometry: a slot every 110 px, the reveal over the 34th slot, well inside a full strip.
        private const float SlotSize = 100f;
        /// <summary>
        /// Slot pitch: a 100 px slot plus a 10 px gap, so a slot centre sits at index * 110 + 50
        /// from the strip's left edge.
        /// </summary>
        private const float Step = 110f;
        private const int SlotCount = 40;
        /// <summary>
        /// Every lane puts its real option in this slot; every other slot holds a filler.
        /// </summary>
        private const int WinIndex = 33;
        /// <summary>
        /// Lane width; the marker sits at its centre, 480 px from the lane's left edge, and all
        /// strip positions are measured against that point.
        /// </summary>
        private const float ViewportWidth = 960f;
        /// <summary>
        /// Lanes are 112 px tall, so this spacing leaves a 12 px gap between them; the card icon
        /// also uses it as its size.
        /// </summary>
        private const float LaneSpacing = 124f;
        /// <summary>
        /// Caps the options shown; BuildUi creates exactly this many lanes and cards, and Begin
        /// drops any extra options.
        /// </summary>
        private const int MaxOptions = 4;
        private const float PanelWidth = 1300f;
        private const float PanelHeight = 560f;
        private const float PanelY = -50f;
        private const float CardHeight = 380f;

        /// <summary>
        /// Used only for appearance: filler picks, reel start points and landing offsets. No result
        /// depends on it.
        /// </summary>
        private static readonly System.Random CosmeticRandom = new System.Random();
        // Each image remembers the pickup it last asked for, so a late-arriving sprite can never land
        // on an image that was reused in the meantime.
        private static readonly Dictionary<Image, PickupIndex> ShownIndex = new Dictionary<Image, PickupIndex>();

        /// <summary>
        /// The one overlay; created by OnOfferMessage and never replaced while it exists.
        /// </summary>
        private static ChestOpening _instance;

        /// <summary>Something is open and not yet dismissed.</summary>
        public static bool IsVisible => _instance != null && _instance._state is State.Spinning or State.Choosing;

        /// <summary>The cards are up and the player has not picked yet.</summary>
        public static bool IsChoosing => _instance != null && _instance._state == State.Choosing
                                         && !_instance._waiting && _instance._time > 0.3f;

        /// <summary>A reveal is rolling and at least one lane has already landed.</summary>
        public static bool IsRevealing => _instance != null && _instance._state == State.Spinning
                                          && _instance._lanes.Any(l => l.Active && l.Stopped);

        /// <summary>
        /// Minus one when no overlay exists or after a display has faded out.
        /// </summary>
        public static long CurrentOfferId => _instance?._offerId ?? -1;
        /// <summary>
        /// Builds a new list on each call, empty when no overlay exists yet.
        /// </summary>
        public static IReadOnlyList<string> CurrentOptionKeys =>
            _instance?._options.Select(o => o.Key).ToList() ?? new List<string>();

        /// <summary>
        /// These counters only ever increase; they count purchase reveals, reroll reveals and lanes
        /// that stopped before their icon sprite had arrived.
        /// </summary>
        public static int ShownCount { get; private set; }
        public static int RerollsShown { get; private set; }
        public static int RevealsWithoutIcon { get; private set; }
        /// <summary>Which pickup the last server reveal named, so a test can see which path fired.</summary>
        public static string LastPickedKey { get; private set; }

        /// <summary>The card on screen; a test can stand in for the player's click.</summary>
        public static bool Pick(int index) => _instance != null && _instance.OnPick(index);
        /// <summary>
        /// Goes through the same checks as the reroll button, so it returns false whenever a click
        /// would be ignored.
        /// </summary>
        public static bool Reroll() => _instance != null && _instance.OnReroll();

        /// <summary>
        /// BuildUi must run before Handle, because Begin writes into the text, image and lane
        /// fields that BuildUi creates.
        /// </summary>
        public static void OnOfferMessage(ChestOfferMessage message)
        {
            if (_instance == null)
            {
                var host = new GameObject("UCA_ChestOpening");
                // Keeps the overlay, and any display in progress, alive across scene changes.
                DontDestroyOnLoad(host);
                _instance = host.AddComponent<ChestOpening>();
                _instance.BuildUi();
            }

            _instance.Handle(message);
        }

        /// <summary>
        /// After BuildUi both lists always hold MaxOptions entries; entries past the option count
        /// are only deactivated. Lane i, card i and _options[i] always describe the same pickup.
        /// </summary>
        private readonly List<Lane> _lanes = new List<Lane>();
        private readonly List<Card> _cards = new List<Card>();
        private List<ResolvedPickup> _options = new List<ResolvedPickup>();

        private CanvasGroup _group;
        private CanvasGroup _lanesGroup;
        private CanvasGroup _cardsGroup;
        private Image _accent;
        private Image _titleIcon;
        private TextMeshProUGUI _title;
        private TextMeshProUGUI _subtitle;
        private TextMeshProUGUI _status;
        /// <summary>
        /// The reroll button's parts; the background colour is swapped in UpdateRerollButton to
        /// show whether a reroll is possible.
        /// </summary>
        private (Button button, Image background, TextMeshProUGUI label) _reroll;
        private TextMeshProUGUI _rerollCount;

        /// <summary>
        /// _time counts seconds since the last state change; each state's animation reads it as its
        /// own clock.
        /// </summary>
        private State _state = State.Idle;
        private float _time;
        /// <summary>
        /// Limits the reel tick sound to one every 0.05 s across all lanes.
        /// </summary>
        private float _tickCooldown;
        private long _offerId = -1;
        /// <summary>
        /// Rerolls already used on this offer, as reported by the server; CanReroll compares it
        /// with the per-chest cap.
        /// </summary>
        private int _rerolls;
        private int _pickedIndex = -1;
        /// <summary>
        /// The request id returned by the last reroll send, or negative when the send failed.
        /// </summary>
        private long _rerollRequest = -1;
        private ChestType _chest;
        /// <summary>
        /// True while a pick or reroll request is awaiting the server; it blocks further clicks and
        /// keeps the cards and reroll button inactive.
        /// </summary>
        private bool _waiting;
        /// <summary>
        /// Set when the server's Picked message carries request id zero; it switches the subtitle
        /// to the automatic wording.
        /// </summary>
        private bool _automatic;
        /// <summary>
        /// Whether this overlay currently holds one cursor opener on the event system, so that
        /// opening and closing stay paired.
        /// </summary>
        private bool _cursor;

        /// <summary>
        /// Purchase always replaces whatever is on screen, even in mid-spin. Reroll and Picked
        /// replies are checked against the current offer.
        /// </summary>
        private void Handle(ChestOfferMessage message)
        {
            switch ((ChestOfferKind)message.Kind)
            {
                case ChestOfferKind.Purchase:
                    Begin(message, reroll: false);
                    break;
                case ChestOfferKind.Reroll:
                    // A reroll reply for an older offer is dropped so it cannot restart or alter
                    // the one now shown.
                    if (message.OfferId != _offerId) return;
                    if (message.Success)
                    {
                        Begin(message, reroll: true);
                    }
                    else
                    {
                        // Clearing _waiting re-enables the cards and button, so the player can
                        // pick or try again after the failure shown below.
                        _waiting = false;
                        // The key comes from the failure's enum name, so a failure named
                        // InventoryFull looks up "UCA_OFFER_INVENTORYFULL".
                        ShowStatus(Language.GetString(
                            "UCA_OFFER_" + ((OfferActionFailure)message.Failure).ToString().ToUpperInvariant()));
                        PlaySound("Play_UI_insufficient_funds");
                    }
                    break;
                case ChestOfferKind.Picked:
                    OnPicked(message);
                    break;
            }
        }

        /// <summary>
        /// Resets every per-offer field and rebuilds the reels and cards from the message, so the
        /// same objects serve a purchase and any number of rerolls.
        /// </summary>
        private void Begin(ChestOfferMessage message, bool reroll)
        {
            _offerId = message.OfferId;
            _rerolls = message.Rerolls;
            _chest = (ChestType)message.Chest;
            _options = message.Options.Take(MaxOptions)
                .Select(o => ResolvedPickup.From(o.Key, (DropCategory)o.Value)).ToList();
            _pickedIndex = -1;
            _waiting = false;
            _automatic = false;
            _status.text = string.Empty;

            var accent = ChestColors.Of(_chest);
            _accent.color = accent;
            _title.text = Language.GetString("UCA_CHEST_" + _chest.ToString().ToUpperInvariant())
                .ToUpperInvariant();
            _title.color = Color.Lerp(accent, Color.white, 0.35f);
            _titleIcon.sprite = IconSprites.Chest(_chest);
            // Centre the title together with its icon.
            var titleWidth = _title.GetPreferredValues(_title.text).x;
            // Places the icon's centre 42 px left of the centred title's left edge; for a title
            // 300 px wide the icon goes to x = -192.
            _titleIcon.rectTransform.anchoredPosition = new Vector2(-titleWidth / 2 - 42, _title.rectTransform.anchoredPosition.y);
            _subtitle.text = string.Empty;

            var count = _options.Count;
            for (var i = 0; i < MaxOptions; i++)
            {
                var lane = _lanes[i];
                lane.Active = i < count;
                lane.Root.gameObject.SetActive(lane.Active);
                if (!lane.Active) continue;

                // Lanes stack vertically, centred on the panel.
                lane.Root.anchoredPosition = new Vector2(0, ((count - 1) / 2f - i) * LaneSpacing);
                // Each lane draws its own fillers, so no two reels show the same strip.
                var fillers = Fillers(_chest, SlotCount);
                for (var s = 0; s < SlotCount; s++)
                {
                    lane.Slots[s].Set(s == WinIndex ? _options[i] : fillers[s]);
                    // Clears the pop scale and flash that AnimateStop left on the previous
                    // reveal's slots.
                    lane.Slots[s].Root.localScale = Vector3.one;
                    lane.Slots[s].Flash.color = Color.clear;
                }

                // The offset keeps the result safely inside the winning slot.
                var overshoot = (float)(CosmeticRandom.NextDouble() * 2 - 1) * SlotSize * 0.32f;
                // The reel starts with the marker over slot 1.5 to 4.5, e.g. slot 1.5 gives x =
                // 480 - 215 = 265; the end is x = -3200 minus the offset.
                lane.StartX = StripXFor(1.5f + (float)CosmeticRandom.NextDouble() * 3);
                lane.EndX = StripXFor(WinIndex) - overshoot;
                // Lanes stop one after another, top first: a purchase gives 2.4, 2.85, 3.3 and
                // 3.75 s, and a reroll gives 1.6 to 2.95 s.
                lane.Duration = (reroll ? 1.6f : 2.4f) + i * 0.45f;
                lane.Stopped = false;
                lane.StoppedAt = 0;
                // A negative LastTick makes the first SetX report no crossing, so placing the reel
                // at its start makes no tick.
                lane.LastTick = -1;
                lane.SetX(lane.StartX);
                // The marker starts gold and takes the rarity colour only when StopLane lands the
                // lane.
                lane.Marker.color = new Color(1f, 0.82f, 0.32f, 1f);
            }

            // Card sizes and positions depend only on the option count, so they are set now, while
            // the cards are still invisible.
            LayoutCards(count);

            if (reroll) RerollsShown++;
            else ShownCount++;

            // SetCursor ignores a repeat, so a reroll or a replacement purchase does not add a
            // second cursor opener.
            SetCursor(true);
            _group.alpha = 1f;
            _group.blocksRaycasts = true;
            _lanesGroup.alpha = 1f;
            // The cards stay hidden and unclickable until Update fades them in during Choosing.
            _cardsGroup.alpha = 0f;
            _cardsGroup.interactable = false;
            _cardsGroup.blocksRaycasts = false;
            // UpdateSpinning measures each lane's progress against _time, so it must start from
            // zero here.
            _time = 0;
            UpdateRerollButton();

            if (Enabled)
            {
                _state = State.Spinning;
                PlaySound("Play_UI_menuClick");
            }
            else
            {
                // With the reveal turned off the reels never appear; Choosing only lowers the
                // lanes' alpha and never raises it.
                _lanesGroup.alpha = 0f;
                EnterChoosing();
            }
        }

        private void Update()
        {
            // Unscaled time keeps the animation running at the same speed whatever the game's time
            // scale is.
            var dt = Time.unscaledDeltaTime;
            _time += dt;
            _tickCooldown -= dt;

            switch (_state)
            {
                case State.Spinning:
                    UpdateSpinning();
                    break;
                case State.Choosing:
                {
                    // The cards fade in over 0.3 s; IsChoosing waits for the same 0.3 s.
                    var fade = Mathf.Clamp01(_time / 0.3f);
                    // Taking the minimum means lanes hidden earlier, with the reveal off or after
                    // an early pick, never reappear.
                    _lanesGroup.alpha = Mathf.Min(_lanesGroup.alpha, 1f - fade);
                    _cardsGroup.alpha = fade;
                    _cardsGroup.interactable = _cardsGroup.blocksRaycasts = fade >= 1f && !_waiting;
                    // Refreshed every frame so the token count and enabled state follow changes to
                    // the client's token total.
                    UpdateRerollButton();
                    break;
                }
                case State.Picked:
                    AnimatePicked();
                    // Keeps the picked card on screen for 1.2 s before the overlay fades.
                    if (_time >= 1.2f)
                    {
                        _state = State.Fading;
                        _time = 0f;
                    }
                    break;
                case State.Fading:
                    _group.alpha = 1f - Mathf.Clamp01(_time / 0.35f);
                    if (_time >= 0.35f)
                    {
                        _group.alpha = 0f;
                        _group.blocksRaycasts = false;
                        _state = State.Idle;
                        // Clearing the offer id sends any later message for this offer down the
                        // chat-only path in OnPicked.
                        _offerId = -1;
                        SetCursor(false);
                    }
                    break;
            }
        }

        /// <summary>
        /// Moves each active lane along an ease-out curve. When every lane has landed and a pause
        /// has passed, it hands over to the cards.
        /// </summary>
        private void UpdateSpinning()
        {
            var tick = false;
            var lastStop = 0f;
            var allStopped = true;
            foreach (var lane in _lanes.Where(l => l.Active))
            {
                lastStop = Mathf.Max(lastStop, lane.Duration);
                if (!lane.Stopped)
                {
                    var t = Mathf.Clamp01(_time / lane.Duration);
                    // Quartic ease-out: at t = 0.5 the reel has already covered 1 - 0.5^4 = 93.75%
                    // of its distance, so it crawls over the last slots.
                    var eased = 1f - Mathf.Pow(1f - t, 4);
                    // SetX reports how many slot edges the strip crossed; at most one tick sound
                    // plays per frame and the cooldown spaces ticks at least 0.05 s apart.
                    if (lane.SetX(Mathf.LerpUnclamped(lane.StartX, lane.EndX, eased)) > 0 && !tick
                        && _tickCooldown <= 0f)
                    {
                        tick = true;
                        _tickCooldown = 0.05f;
                        PlaySound("Play_UI_menuHover");
                    }
                    if (t >= 1f) StopLane(lane);
                    else allStopped = false;
                }

                // Runs for every active lane every frame, so lanes that have already landed keep
                // animating while others still spin.
                AnimateStop(lane);
            }

            // A short breath after the last lane so the result lands before the cards take over.
            if (allStopped && _time >= lastStop + 0.7f) EnterChoosing();
        }

        /// <summary>
        /// Snaps the strip to its exact end point, records when it stopped, and marks the result
        /// with its rarity colour and sound.
        /// </summary>
        private void StopLane(Lane lane)
        {
            lane.Stopped = true;
            lane.StoppedAt = _time;
            lane.SetX(lane.EndX);
            // Counts reveals that landed before the winning slot's sprite had loaded.
            if (!lane.Slots[WinIndex].HasIcon) RevealsWithoutIcon++;

            // A lane's position in the list equals its option index, since Begin fills lane i from
            // _options[i].
            var pickup = _options[_lanes.IndexOf(lane)];
            lane.Marker.color = pickup.Color;
            PlaySound(RaritySound(pickup.Category));
        }

        /// <summary>
        /// Does nothing for moving lanes. A stopped lane's winning slot grows from 1 to 1.18 over
        /// 0.12 s, then settles to 1.08 over the next 0.25 s; at age 0.245 s it is 1.13.
        /// </summary>
        private void AnimateStop(Lane lane)
        {
            if (lane.Stopped == false) return;
            var age = _time - lane.StoppedAt;
            var slot = lane.Slots[WinIndex];
            var pop = age < 0.12f ? Mathf.Lerp(1f, 1.18f, age / 0.12f)
                : Mathf.Lerp(1.18f, 1.08f, Mathf.Clamp01((age - 0.12f) / 0.25f));
            slot.Root.localScale = new Vector3(pop, pop, 1f);

            var flash = _options[_lanes.IndexOf(lane)].Color;
            // The flash starts at 0.85 alpha in the option's colour and fades out over 0.6 s.
            flash.a = Mathf.Lerp(0.85f, 0f, Mathf.Clamp01(age / 0.6f));
            slot.Flash.color = flash;
        }

        /// <summary>
        /// Also reached straight from Begin when the reveal is off, and from OnPicked when the
        /// server picks before the reel finishes.
        /// </summary>
        private void EnterChoosing()
        {
            _state = State.Choosing;
            _time = 0;
            _subtitle.text = Language.GetString(_options.Count > 1 ? "UCA_OPEN_CHOOSE" : "UCA_OPEN_TAKE_ONE");
            for (var i = 0; i < _cards.Count; i++)
            {
                var card = _cards[i];
                // Undoes the dimming and scaling that AnimatePicked left on the cards from an
                // earlier offer.
                card.Group.alpha = 1f;
                card.Root.localScale = Vector3.one;
                // Only cards that have an option are filled; the rest were already deactivated by
                // LayoutCards.
                if (i < _options.Count) card.Set(_options[i]);
            }
        }

        /// <summary>
        /// Sends the pick as "offerId:index" in invariant culture, for example "17:2". Nothing is
        /// highlighted here; the highlight waits for the server's Picked message.
        /// </summary>
        private bool OnPick(int index)
        {
            if (_state != State.Choosing || _waiting || index < 0 || index >= _options.Count) return false;
            var sent = UcaClient.Send(ClientRequestType.PickChestItem,
                _offerId.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":"
                + index.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // A negative return means the request was not sent, so no state changes and the click
            // can be retried.
            if (sent < 0) return false;

            _waiting = true;
            _pickedIndex = index;
            PlaySound("Play_UI_menuClick");
            return true;
        }

        /// <summary>
        /// Sends only the offer id. On success the server answers with a Reroll message, which
        /// either restarts the reveal through Begin or shows a failure.
        /// </summary>
        private bool OnReroll()
        {
            if (_state != State.Choosing || _waiting || !CanReroll()) return false;
            _rerollRequest = UcaClient.Send(ClientRequestType.RerollChest,
                _offerId.ToString(System.Globalization.CultureInfo.InvariantCulture));
            if (_rerollRequest < 0) return false;

            _waiting = true;
            _status.text = string.Empty;
            PlaySound("Play_UI_menuClick");
            return true;
        }

        /// <summary>
        /// Handles the server's confirmation or refusal of a pick. The server may also pick on its
        /// own, for example after the player waited too long.
        /// </summary>
        private void OnPicked(ChestOfferMessage message)
        {
            // When this offer is not on screen, the only trace of the result is a chat line naming
            // the item, written after the index is checked against the message's own options.
            if (message.OfferId != _offerId || _state == State.Idle)
            {
                // Not showing this one, but the player still wants to know what the item was.
                if (message.Success && message.PickedIndex >= 0 && message.PickedIndex < message.Options.Count)
                {
                    var o = message.Options[message.PickedIndex];
                    LastPickedKey = o.Key;
                    Chat.AddMessage(Language.GetStringFormatted("UCA_OPEN_AUTO",
                        ResolvedPickup.From(o.Key, (DropCategory)o.Value).ColoredName));
                }
                return;
            }

            _waiting = false;
            if (!message.Success)
            {
                ShowStatus(Language.GetString(
                    "UCA_OFFER_" + ((OfferActionFailure)message.Failure).ToString().ToUpperInvariant()));
                PlaySound("Play_UI_insufficient_funds");
                // A full inventory closes the overlay; any other failure leaves the cards up for
                // another attempt.
                if (message.Failure == (byte)OfferActionFailure.InventoryFull)
                {
                    _state = State.Fading;
                    _time = 0;
                }
                return;
            }

            // A request id of zero marks a pick the player did not make.
            _automatic = message.RequestId == 0;
            _pickedIndex = message.PickedIndex;
            // If the reel is still spinning, the lanes are hidden and the cards are filled. The
            // state is then set to Picked straight away, so Choosing never shows.
            if (_state != State.Choosing)
            {
                // The reel has not handed over yet; land on the cards instead.
                _lanesGroup.alpha = 0f;
                EnterChoosing();
            }

            _state = State.Picked;
            _time = 0;
            // The choice is made: the overlay no longer needs the cursor while the pick shows.
            SetCursor(false);
            // Shows the cards at once, even mid-fade, and stops further clicks.
            _cardsGroup.alpha = 1f;
            _cardsGroup.interactable = false;

            // The clamp keeps the index inside the option list, so an out-of-range index names the
            // nearest end option.
            var picked = _options[Mathf.Clamp(_pickedIndex, 0, _options.Count - 1)];
            LastPickedKey = picked.Key;
            _subtitle.text = Language.GetString(_automatic ? "UCA_OPEN_AUTO_SHORT" : "UCA_OPEN_PICKED")
                             + "  " + picked.ColoredName;
            PlaySound("Play_UI_item_pickup");

            // With the reel switched off nothing names the item otherwise.
            if (!Enabled)
            {
                Chat.AddMessage(Language.GetStringFormatted("UCA_CHAT_CHEST_RESULT",
                    Language.GetString("UCA_CHEST_" + _chest.ToString().ToUpperInvariant()),
                    picked.ColoredName));
            }
        }

        /// <summary>
        /// The picked card grows to 1.08 over 0.15 s and its glow moves toward its colour at 0.55
        /// alpha. The other cards dim toward 0.25 alpha. Each step eases from the current value.
        /// </summary>
        private void AnimatePicked()
        {
            for (var i = 0; i < _options.Count; i++)
            {
                var card = _cards[i];
                if (i == _pickedIndex)
                {
                    var s = _time < 0.15f ? Mathf.Lerp(1f, 1.08f, _time / 0.15f) : 1.08f;
                    card.Root.localScale = new Vector3(s, s, 1f);
                    card.Glow.color = Color.Lerp(card.Glow.color,
                        _options[i].Color.WithAlpha(0.55f), Mathf.Clamp01(_time * 5));
                }
                else
                {
                    card.Group.alpha = Mathf.Lerp(card.Group.alpha, 0.25f, Mathf.Clamp01(_time * 6));
                }
            }
        }

        /// <summary>
        /// A cap of zero or less means no per-chest limit; with a cap of 2 and two rerolls used, no
        /// more are allowed whatever the token count.
        /// </summary>
        private bool CanReroll()
        {
            var cap = ClientChestView.MaxRerollsPerChest;
            return ClientMatchState.RerollTokens > 0 && (cap <= 0 || _rerolls < cap);
        }

        private void UpdateRerollButton()
        {
            // The active colour matches the one BuildUi gives the button, so the button looks the
            // same whether it was just built or re-enabled.
            var enabled = _state == State.Choosing && !_waiting && CanReroll();
            _reroll.button.interactable = enabled;
            _reroll.background.color = enabled
                ? new Color(0.10f, 0.42f, 0.48f, 1f)
                : new Color(0.16f, 0.18f, 0.20f, 1f);
            _rerollCount.text = "x" + ClientMatchState.RerollTokens.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// TextMeshPro rich-text colour tag, so the message shows in red without changing the
        /// label's own colour.
        /// </summary>
        private void ShowStatus(string text) => _status.text = "<color=#e9493a>" + text + "</color>";

        private void LayoutCards(int count)
        {
            // Four cards get (1040 - 60) / 4 = 245 px each. Three or fewer hit the 300 px cap. Max
            // avoids dividing by zero when there are no options.
            var width = Mathf.Min(300f, (1040f - (count - 1) * 20f) / Mathf.Max(1, count));
            for (var i = 0; i < _cards.Count; i++)
            {
                var card = _cards[i];
                var active = i < count;
                card.Root.gameObject.SetActive(active);
                if (!active) continue;

                // Cards are centred on the panel with 20 px gaps; with four cards the first sits
                // at -1.5 * 265 = -397.5.
                card.Layout(width, new Vector2((i - (count - 1) / 2f) * (width + 20f), 0f));
            }
        }

        /// <summary>
        /// The event system's opener count is shared with the rest of the game's UI, so this adds
        /// or removes exactly one opener and records it in _cursor.
        /// </summary>
        private void SetCursor(bool open)
        {
            if (open == _cursor) return;
            var events = LocalUserManager.GetFirstLocalUser()?.eventSystem;
            if (events != null)
            {
                // If no local user or event system exists, nothing is recorded, so a later close
                // does not remove an opener this overlay never added.
                events.cursorOpenerCount = Mathf.Max(0, events.cursorOpenerCount + (open ? 1 : -1));
                _cursor = open;
            }
        }

        /// <summary>
        /// Releases the cursor even if the host object is destroyed in the middle of a display.
        /// </summary>
        private void OnDestroy() => SetCursor(false);

        /// <summary>
        /// Strip x that puts slot index under the marker: slot 33 gives 480 - (3630 + 50) = -3200.
        /// Fractional indices land between slot centres.
        /// </summary>
        private static float StripXFor(float index) => ViewportWidth / 2 - (index * Step + SlotSize / 2);

        /// <summary>
        /// Rarer categories get a bigger sound when a lane stops; any other category falls back to
        /// the item pickup sound.
        /// </summary>
        private static string RaritySound(DropCategory category)
        {
            switch (category)
            {
                case DropCategory.LunarItem:
                case DropCategory.Green:
                    return "Play_UI_achievementUnlock";
                case DropCategory.LunarEquipment:
                    return "Play_UI_achievementUnlock_enhanced";
                case DropCategory.Red:
                case DropCategory.Equipment:
                    return "Play_ui_artifact_delusion_success";
            }

            return "Play_UI_item_pickup";
        }

        /// <summary>
        /// Filler icons follow the drop table, so the reel shows what the box could really hold
        /// rather than an undifferentiated strip.
        /// </summary>
        private static List<ResolvedPickup> Fillers(ChestType chest, int count)
        {
            // Each filler is drawn by weighted chance over the chest's categories, then uniformly
            // from that category's candidates.
            var result = new List<ResolvedPickup>(count);
            var offer = ClientChestView.GetOffer(chest);
            // Only categories with a positive weight and at least one candidate take part, so the
            // candidate lookup below always has something to choose from.
            var chances = offer?.Chances.Where(c => c.Value > 0 && offer.Pool.CountIn(c.Key) > 0)
                .ToList() ?? new List<KeyValuePair<DropCategory, double>>();
            var total = chances.Sum(c => c.Value);
            for (var i = 0; i < count; i++)
            {
                if (offer == null || total <= 0)
                {
                    // Without an offer or any usable weight, every filler is the default pickup.
                    result.Add(default);
                    continue;
                }

                // With weights Blue 3 and Red 1 the total is 4. A roll of 3.5 is not below 3, so
                // 0.5 is left; that is below 1, so Red is chosen.
                var roll = CosmeticRandom.NextDouble() * total;
                // The last category is the fallback in case no entry catches the roll.
                var category = chances[^1].Key;
                foreach (var entry in chances)
                {
                    if (roll < entry.Value) { category = entry.Key; break; }
                    roll -= entry.Value;
                }

                var candidates = offer.Pool.GetCandidates(category);
                result.Add(ResolvedPickup.From(candidates[CosmeticRandom.Next(candidates.Count)].Key, category));
            }

            return result;
        }

        private static void PlaySound(string sound)
        {
            var body = LocalUserManager.GetFirstLocalUser()?.cachedBody;
            // Uses the player's body only while it exists, since Unity's bool check treats a
            // destroyed body as false. Otherwise it uses the application object; with neither, no
            // sound plays.
            var source = body != null && body ? body.gameObject
                : RoR2Application.instance ? RoR2Application.instance.gameObject : null;
            if (source != null) Util.PlaySound(sound, source);
        }

        // ---------- UI construction ----------

        private void BuildUi()
        {
            // A screen-space overlay with a high sorting order draws above the game's HUD. The
            // scaler's 1920×1080 reference makes every pixel constant in this class a
            // reference-resolution size.
            var canvas = gameObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 500;
            var scaler = gameObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight = 0.5f;
            gameObject.AddComponent<GraphicRaycaster>();

            // The root group hides the overlay and lets clicks through until Begin shows it.
            _group = gameObject.AddComponent<CanvasGroup>();
            _group.alpha = 0f;
            _group.blocksRaycasts = false;

            UiKit.Image("Shadow", transform, new Vector2(PanelWidth + 14, PanelHeight + 14),
                new Vector2(0, PanelY), new Color(0f, 0f, 0f, 0.5f));
            var panel = UiKit.Image("Panel", transform, new Vector2(PanelWidth, PanelHeight),
                new Vector2(0, PanelY), UiKit.PanelDark).transform;
            // While the overlay blocks raycasts, the panel absorbs clicks so they do not reach
            // anything beneath it.
            panel.GetComponent<Image>().raycastTarget = true;
            _accent = UiKit.Image("Accent", panel, new Vector2(PanelWidth, 4), new Vector2(0, PanelHeight / 2 - 2), Color.white);
            UiKit.Image("Glow", panel, new Vector2(PanelWidth, 120), new Vector2(0, PanelHeight / 2 - 60),
                UiKit.Gold.WithAlpha(0.07f), UiKit.VerticalFade());

            _title = UiKit.Text("Title", panel, new Vector2(800, 44), new Vector2(0, PanelHeight / 2 - 40),
                32, FontStyles.Bold);
            _title.characterSpacing = 6f;
            _titleIcon = UiKit.Image("TitleIcon", panel, new Vector2(64, 64), new Vector2(-200, PanelHeight / 2 - 40), Color.white);
            _titleIcon.preserveAspect = true;
            _subtitle = UiKit.Text("Subtitle", panel, new Vector2(1000, 30), new Vector2(0, PanelHeight / 2 - 75),
                21, FontStyles.Normal, TextAlignmentOptions.Center);
            _subtitle.color = UiKit.TextMuted;

            // Each lane masks its own strip inside this area.
            var viewport = UiKit.Rect("Lanes", panel, new Vector2(PanelWidth, 520), Vector2.zero);
            _lanesGroup = viewport.gameObject.AddComponent<CanvasGroup>();
            _lanesGroup.interactable = false;
            _lanesGroup.blocksRaycasts = false;
            for (var i = 0; i < MaxOptions; i++) _lanes.Add(new Lane(viewport, i));

            var cardArea = UiKit.Rect("Cards", panel, new Vector2(PanelWidth, CardHeight), Vector2.zero);
            _cardsGroup = cardArea.gameObject.AddComponent<CanvasGroup>();
            for (var i = 0; i < MaxOptions; i++)
            {
                // A C# for-loop variable is shared by all closures, so each card needs its own
                // copy; without it every card would call OnPick(4).
                var index = i;
                _cards.Add(new Card(cardArea, i, () => OnPick(index)));
            }

            _status = UiKit.Text("Status", panel, new Vector2(600, 34), new Vector2(-300, -PanelHeight / 2 + 40),
                20, FontStyles.Normal, TextAlignmentOptions.Left);
            // The reroll button's click goes through OnReroll, which applies the same checks as
            // the static Reroll.
            _reroll = UiKit.Button("Reroll", panel, new Vector2(340, 54), new Vector2(450, -PanelHeight / 2 + 40),
                new Color(0.10f, 0.42f, 0.48f, 1f), Language.GetString("UCA_OPEN_REROLL").ToUpperInvariant(), 21f, () => OnReroll());
            _reroll.label.rectTransform.anchoredPosition = new Vector2(-6, 0);
            var token = UiKit.Image("Token", _reroll.background.transform, new Vector2(40, 40),
                new Vector2(-136, 0), Color.white, IconSprites.Token());
            token.preserveAspect = true;
            _rerollCount = UiKit.Text("Count", _reroll.background.transform, new Vector2(60, 40), new Vector2(136, 0),
                22, FontStyles.Bold, TextAlignmentOptions.Center);
        }

        /// <summary>
        /// Clears the image, records which pickup it now stands for, and loads the sprite
        /// asynchronously. The callback applies the sprite only if the image still exists and still
        /// wants the same pickup.
        /// </summary>
        private static void ShowIcon(Image image, ResolvedPickup pickup)
        {
            image.sprite = null;
            image.color = Color.clear;
            ShownIndex[image] = pickup.HasIndex ? pickup.Index : PickupIndex.none;
            if (!pickup.HasIndex) return;
            var requested = pickup.Index;
            PickupIcons.Request(requested, sprite =>
            {
                if (sprite != null && image && ShownIndex.TryGetValue(image, out var wanted) && wanted.Equals(requested))
                {
                    image.sprite = sprite;
                    image.color = Color.white;
                }
            });
        }

        /// <summary>
        /// One reel: a masked lane, a 4400 px strip of 40 slots, fades at both ends, and a 4 px
        /// marker at the centre.
        /// </summary>
        private sealed class Lane
        {
            public Lane(Transform parent, int index)
            {
                Root = UiKit.Image("Lane" + index, parent, new Vector2(ViewportWidth, 112),
                    Vector2.zero, new Color(0.02f, 0.022f, 0.03f, 1f)).rectTransform;
                Root.gameObject.AddComponent<RectMask2D>();

                // The strip is anchored and pivoted at the lane's middle-left, so its anchored x
                // is its left edge's offset from the lane's left edge. That is the coordinate
                // StripXFor and SetX use.
                Strip = new GameObject("Strip", typeof(RectTransform)).GetComponent<RectTransform>();
                Strip.SetParent(Root, false);
                Strip.anchorMin = Strip.anchorMax = new Vector2(0f, 0.5f);
                Strip.pivot = new Vector2(0f, 0.5f);
                Strip.sizeDelta = new Vector2(SlotCount * Step, SlotSize);
                for (var i = 0; i < SlotCount; i++) Slots.Add(new SlotView(Strip, i));

                // Fade both ends of the lane into the background.
                var fade = UiKit.HorizontalFade();
                var panelColor = new Color(0.02f, 0.022f, 0.03f, 1f);
                UiKit.Image("FadeLeft", Root, new Vector2(140, 112), new Vector2(-ViewportWidth / 2 + 70, 0), panelColor, fade);
                // The right fade is the left one mirrored by a negative x scale.
                UiKit.Image("FadeRight", Root, new Vector2(140, 112), new Vector2(ViewportWidth / 2 - 70, 0), panelColor, fade)
                    .rectTransform.localScale = new Vector3(-1f, 1f, 1f);
                Marker = UiKit.Image("Marker", Root, new Vector2(4, 112), Vector2.zero, new Color(1f, 0.82f, 0.32f, 1f));
            }

            public RectTransform Root { get; }
            public RectTransform Strip { get; }
            public List<SlotView> Slots { get; } = new List<SlotView>();
            public Image Marker { get; }
            public bool Active { get; set; }
            public bool Stopped { get; set; }
            public float StoppedAt { get; set; }
            public float StartX { get; set; }
            public float EndX { get; set; }
            public float Duration { get; set; }
            /// <summary>The slot under the marker at the last call; below zero before the first.</summary>
            public int LastTick { get; set; }

            /// <summary>Places the strip and reports how many slot boundaries the move crossed.</summary>
            public int SetX(float x)
            {
                Strip.anchoredPosition = new Vector2(x, 0);
                // The slot under the marker is floor((480 - x) / 110); at x = -3200 that is
                // floor(33.45) = 33, the winning slot.
                var slot = Mathf.FloorToInt((ViewportWidth / 2 - x) / Step);
                // Fast frames can skip several slots; the count reports them all, and
                // UpdateSpinning only checks whether it is above zero.
                var crossed = LastTick < 0 ? 0 : Mathf.Abs(slot - LastTick);
                LastTick = slot;
                return crossed;
            }
        }

        /// <summary>
        /// One reel slot: a tinted background, a rarity-coloured bottom edge, an icon, and a flash
        /// overlay that AnimateStop drives.
        /// </summary>
        private sealed class SlotView
        {
            private readonly Image _background;
            private readonly Image _edge;
            private readonly Image _icon;

            public SlotView(RectTransform strip, int index)
            {
                Root = UiKit.Rect("Slot" + index, strip, new Vector2(SlotSize, SlotSize), Vector2.zero);
                Root.anchorMin = Root.anchorMax = new Vector2(0f, 0.5f);
                // Slot centres sit at index * 110 + 50 from the strip's left edge, the same
                // formula StripXFor inverts.
                Root.anchoredPosition = new Vector2(index * Step + SlotSize / 2, 0);
                _background = Root.gameObject.AddComponent<Image>();
                _background.raycastTarget = false;
                _edge = UiKit.Image("Edge", Root, new Vector2(SlotSize, 5), new Vector2(0, -SlotSize / 2 + 2.5f), Color.white);
                _icon = UiKit.Image("Icon", Root, new Vector2(82, 82), new Vector2(0, 3), Color.clear);
                _icon.preserveAspect = true;
                // The flash is created last so it draws over the icon.
                Flash = UiKit.Image("Flash", Root, new Vector2(SlotSize, SlotSize), Vector2.zero, Color.clear);
            }

            public RectTransform Root { get; }
            public Image Flash { get; }
            /// <summary>Whether the icon has arrived; reveals without one are counted.</summary>
            public bool HasIcon => _icon.sprite != null;

            public void Set(ResolvedPickup pickup)
            {
                var dark = pickup.DarkColor;
                // The background is 55% of the pickup's dark colour at full opacity.
                _background.color = new Color(dark.r * 0.55f, dark.g * 0.55f, dark.b * 0.55f, 1f);
                _edge.color = pickup.Color;
                ShowIcon(_icon, pickup);
            }
        }

        /// <summary>
        /// One choice card, built as a button whose click reaches OnPick through the closure given
        /// to it. Layout sizes it and Set fills it.
        /// </summary>
        private sealed class Card
        {
            private readonly Image _background;
            private readonly Image _top;
            private readonly Image _icon;
            private readonly TextMeshProUGUI _name;
            private readonly TextMeshProUGUI _rarity;
            private readonly TextMeshProUGUI _description;
            private readonly Image _take;
            private readonly TextMeshProUGUI _takeLabel;

            public Card(Transform parent, int index, UnityAction onClick)
            {
                var card = UiKit.Button("Card" + index, parent, new Vector2(300, CardHeight),
                    Vector2.zero, UiKit.CardDark, string.Empty, 10f, onClick);
                Root = card.image.rectTransform;
                _background = card.image;
                Group = Root.gameObject.AddComponent<CanvasGroup>();
                Glow = UiKit.Image("Glow", Root, new Vector2(300, 210), new Vector2(0, 85),
                    Color.clear, UiKit.VerticalFade());
                _top = UiKit.Image("Top", Root, new Vector2(300, 4), new Vector2(0, CardHeight / 2 - 2),
                    Color.white);
                _icon = UiKit.Image("Icon", Root, new Vector2(LaneSpacing, LaneSpacing), new Vector2(0, 92), Color.clear);
                _icon.preserveAspect = true;

                _name = UiKit.Text("Name", Root, new Vector2(280, 34), new Vector2(0, 6),
                    25f, FontStyles.Bold);
                _name.enableAutoSizing = true;
                _name.fontSizeMin = 16;
                _name.fontSizeMax = 25;
                _rarity = UiKit.Text("Rarity", Root, new Vector2(280, 24), new Vector2(0, -24),
                    17f, FontStyles.Normal);
                _description = UiKit.Text("Description", Root, new Vector2(264, 84), new Vector2(0, -82),
                    16f, FontStyles.Normal);
                _description.enableWordWrapping = true;
                _description.color = new Color(0.78f, 0.80f, 0.83f, 1f);
                _take = UiKit.Image("Take", Root, new Vector2(300, 48), new Vector2(0, -166),
                    Color.white);
                _takeLabel = UiKit.Text("TakeLabel", _take.transform, new Vector2(280, 48), Vector2.zero,
                    22f, FontStyles.Bold);
                _takeLabel.text = Language.GetString("UCA_OPEN_TAKE").ToUpperInvariant();
            }

            public RectTransform Root { get; }
            public CanvasGroup Group { get; }
            public Image Glow { get; }

            public void Layout(float width, Vector2 position)
            {
                Root.sizeDelta = new Vector2(width, CardHeight);
                Root.anchoredPosition = position;
                // Re-fit the full-width children so the card stays self-consistent at any width.
                foreach (var child in new[] { Glow.rectTransform, _top.rectTransform, _take.rectTransform })
                    child.sizeDelta = new Vector2(width, child.sizeDelta.y);
                // Text boxes keep fixed margins inside the card, 20 px for labels and 36 px for
                // the description.
                _name.rectTransform.sizeDelta = new Vector2(width - 20, 34);
                _rarity.rectTransform.sizeDelta = new Vector2(width - 20, 24);
                _description.rectTransform.sizeDelta = new Vector2(width - 36, 84);
                _takeLabel.rectTransform.sizeDelta = new Vector2(width - 20, 48);
            }

            public void Set(ResolvedPickup pickup)
            {
                // The background is only lightly tinted, 12% of the way toward the pickup's dark
                // colour.
                _background.color = Color.Lerp(UiKit.CardDark, pickup.DarkColor, 0.12f);
                Glow.color = pickup.Color.WithAlpha(0.22f);
                _top.color = pickup.Color;
                _take.color = UiKit.Darken(pickup.Color, 0.55f);
                _name.text = pickup.Name;
                _name.color = Color.Lerp(pickup.Color, Color.white, 0.25f);
                _rarity.text = pickup.RarityLabel;
                _description.text = pickup.Description;
                // The icon arrives asynchronously; until then the image stays clear.
                ShowIcon(_icon, pickup);
            }
        }
    }
}
