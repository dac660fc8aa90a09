/*
 * Builds and drives the arena betting page: the constructor lays out a duel view with up to four
 * duel selectors, two fighter cards, a stake slider and a status line, and a separate empty-state
 * message. Refresh reads the client-side bulletin (ClientDuelState), the settings-derived BetRules
 * and the player's money, then redraws everything and decides whether betting is allowed. Clicking
 * a bet button goes through PlaceSelected and Place, which sends a PlaceBet request and remembers
 * its id so that OnReply can show only the answer to that request. The chosen stake lives in
 * _stake, and Stake clamps it to the current limits each time it is read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using RoR2.UI;
using TMPro;
using UltimateCombatArena.Core.Betting;
using UltimateCombatArena.Networking;
using UnityEngine;
using UnityEngine.UI;

namespace UltimateCombatArena.UI
{
    // Arena Bets page: one place to inspect duels, back a fighter with $ and watch
    // the pools. No double buttons: one confirmation label per panel.
    internal sealed class BetsPanel
    {
        /// <summary>
        /// Caps the selector buttons; duels past the fourth in the bulletin are never shown or
        /// selectable.
        /// </summary>
        private const int MaxDuels = 4;
        private static readonly Color ColorA = new Color(0.36f, 0.64f, 1f, 1f);
        private static readonly Color ColorB = new Color(1f, 0.45f, 0.32f, 1f);
        private readonly GameObject _duelView;
        private readonly TextMeshProUGUI _title;
        private readonly TextMeshProUGUI _rules;
        private readonly TextMeshProUGUI _empty;
        private readonly TextMeshProUGUI _status;
        private readonly TextMeshProUGUI _stakeText;
        private readonly Slider _slider;
        private readonly Fighter _a;
        private readonly Fighter _b;
        /// <summary>
        /// Each entry is the button, its background image and its label, so Refresh can hide,
        /// recolour and relabel them.
        /// </summary>
        private readonly List<(Button button, Image image, TextMeshProUGUI label)> _selectors = new();
        /// <summary>
        /// Position in the bulletin's Duels list, not a duel's Index; Place translates it through
        /// the duel record.
        /// </summary>
        private int _selected;
        /// <summary>
        /// The held stake; it is only clamped when read, so the player's choice survives a
        /// temporary drop in money.
        /// </summary>
        private int _stake = 50;
        /// <summary>
        /// Set while Refresh writes the slider's range and value, so OnSlider ignores those writes.
        /// </summary>
        private bool _updatingSlider;
        /// <summary>
        /// Id of the last bet request sent; -1 means none. Only this id's reply is shown.
        /// </summary>
        private long _request = -1;
        public static int RequestsSent { get; private set; }
        public BetsPanel(Transform parent)
        {
            _duelView = UiKit.Rect("Duel", parent, new Vector2(1300f, 520f), Vector2.zero).gameObject;
            var v = _duelView.transform;
            _title = UiKit.Text("Title", v, new Vector2(900f, 40f), new Vector2(0f, 232f), 30f, FontStyles.Bold);
            _title.characterSpacing = 6f;
            _rules = UiKit.Text("Rules", v, new Vector2(900f, 26f), new Vector2(0f, 200f), 18f);
            _rules.color = UiKit.TextMuted;
            for (int i = 0; i < MaxDuels; i++)
            {
                int index = i;
                // The loop copies i into index so each click handler keeps its own duel position.
                // The x offsets -195, -65, 65 and 195 centre four 130-wide buttons.
                _selectors.Add(UiKit.Button("Duel" + i, v, new Vector2(130f, 34f),
                    new Vector2(-195f + i * 130f, 160f), new Color(0.16f, 0.17f, 0.2f, 1f), string.Empty, 16f,
                    () => { _selected = index; }));
            }
            _a = new Fighter(v, -330f, ColorA);
            _b = new Fighter(v, 330f, ColorB);
            var vs = UiKit.Text("Vs", v, new Vector2(120f, 80f), new Vector2(0f, 40f), 64f, FontStyles.Bold);
            vs.text = "VS";
            vs.color = UiKit.WithAlpha(UiKit.Gold, 0.8f);
            var label = UiKit.Text("StakeLabel", v, new Vector2(140f, 36f), new Vector2(-545f, -125f), 22f, FontStyles.Normal, TextAlignmentOptions.Left);
            label.text = Language.GetString("UCA_BETS_AMOUNT");
            label.color = UiKit.TextMuted;
            _slider = UiKit.Slider("Stake", v, new Vector2(760f, 36f), new Vector2(-40f, -125f), UiKit.Gold, OnSlider);
            _stakeText = UiKit.Text("StakeValue", v, new Vector2(200f, 44f), new Vector2(480f, -125f), 34f, FontStyles.Bold, TextAlignmentOptions.Right);
            // Put BET buttons UNDER each fighter.
            _a.Button = UiKit.Button("BetA", v, new Vector2(560f, 58f), new Vector2(-330f, -195f), UiKit.Darken(ColorA, 0.5f), string.Empty, 22f,
                () => PlaceSelected(true));
            _b.Button = UiKit.Button("BetB", v, new Vector2(560f, 58f), new Vector2(330f, -195f), UiKit.Darken(ColorB, 0.5f), string.Empty, 22f,
                () => PlaceSelected(false));
            // The action label is the ONLY confirmation.
            _status = UiKit.Text("Status", v, new Vector2(1200f, 30f), new Vector2(0f, -248f), 20f, FontStyles.Bold);
            // Parented to the panel rather than the duel view, so it stays visible when Refresh
            // hides the duel view.
            _empty = UiKit.Text("Empty", parent, new Vector2(900f, 120f), Vector2.zero, 26f);
            _empty.color = UiKit.TextMuted;
            _empty.enableWordWrapping = true;
        }

        /// <summary>
        /// No range check here; Stake clamps the value whenever it is used.
        /// </summary>
        public void SetStake(int value) => _stake = value;

        /// <summary>
        /// LastStatus is static, so it is shared by every panel instance until cleared.
        /// </summary>
        public static void ResetStatus() => LastStatus = string.Empty;
        public static string LastStatus { get; private set; } = string.Empty;
        public static int SliderMax { get; private set; }

        public bool Place(int duel, int pick)
        {
            var bets = ClientDuelState.Bets;
            // The duel is matched by its Index. A missing bulletin or a closed duel returns false
            // without sending.
            var wanted = bets?.Duels.FirstOrDefault(d => d.Index == duel);
            if (wanted is null || !wanted.Open) return false;
            // The payload is "duel:pick:stake" in invariant culture, with the stake re-clamped
            // against the money held right now, not the value last drawn.
            _request = UcaClient.Send(ClientRequestType.PlaceBet, string.Join(":",
                duel.ToString(System.Globalization.CultureInfo.InvariantCulture),
                pick.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Stake(Money()).ToString(System.Globalization.CultureInfo.InvariantCulture)));
            // A negative id means the send did not happen; the counter and the result reflect
            // that.
            if (_request < 0) return false;
            RequestsSent++;
            return true;
        }

        public void OnReply(RequestReplyMessage reply)
        {
            // Replies to older or other requests are dropped, since only the newest id is kept.
            if (reply.RequestId != _request) return;
            LastStatus = reply.Accepted ? "accepted" : reply.Info;
            // A refusal looks up its text from the reply's Info, for example Info "closed" uses
            // the key "UCA_BET_CLOSED".
            _status.text = reply.Accepted
                ? "<color=#77d34f>" + Language.GetString("UCA_BET_ACCEPTED") + "</color>"
                : "<color=#e9493a>" + Language.GetString("UCA_BET_" + reply.Info.ToUpperInvariant()) + "</color>";
        }

        public void Refresh(uint money)
        {
            var rules = BetBook.RulesFromSettings(ClientSettings.Store);
            var bets = ClientDuelState.Bets;
            bool has = rules.Enabled && bets is not null && bets.Duels.Count > 0;
            _empty.text = !rules.Enabled ? Language.GetString("UCA_BETS_DISABLED")
                : has ? string.Empty : Language.GetString("UCA_BETS_NONE");
            // The empty message is set before the early return, so it shows the disabled or
            // no-duels reason whenever the duel view is hidden.
            _duelView.SetActive(has);
            if (!has) return;
            int shown = Mathf.Min(bets.Duels.Count, MaxDuels);
            // Keeps the selection valid after the list shrinks; with 6 duels shown is 4 and
            // _selected stays in 0..3.
            _selected = Mathf.Clamp(_selected, 0, shown - 1);
            for (int i = 0; i < _selectors.Count; i++)
            {
                // A single duel needs no selector, so every selector is hidden when shown is 1.
                bool visible = shown > 1 && i < shown;
                _selectors[i].image.gameObject.SetActive(visible);
                if (visible)
                {
                    _selectors[i].label.text = Language.GetStringFormatted("UCA_BETS_DUEL", i + 1).ToUpperInvariant();
                    _selectors[i].image.color = i == _selected ? UiKit.Darken(UiKit.Gold, 0.6f) : new Color(0.16f, 0.17f, 0.2f, 1f);
                }
            }
            var duel = bets.Duels[_selected];
            _title.text = Language.GetStringFormatted("UCA_BETS_TITLE", bets.Round).ToUpperInvariant();
            _rules.text = rules.PayoutMode == Core.Betting.BetPayoutMode.FixedOdds
                ? Language.GetStringFormatted("UCA_BETS_RULES_ODDS", rules.MinBet, rules.MaxStake(money),
                    rules.FixedOddsMultiplier.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture), rules.MaxBetPercent)
                : Language.GetStringFormatted("UCA_BETS_RULES_POOL", rules.MinBet, rules.MaxStake(money),
                    rules.PoolMinMultiplier.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture), rules.MaxBetPercent);
            // Cap by the SERVER's own rule: max bet percent of the current gold,
            // never below min bet.
            int cap = (int)Math.Min(int.MaxValue, rules.MaxStake(money));
            // For example, cap 30 with MinBet 50 disables betting: SliderMax becomes 0 and the
            // slider is pinned at 50 and made non-interactive.
            bool canBet = cap >= rules.MinBet;
            SliderMax = canBet ? cap : 0;
            // Changing the range and value can fire the slider's change callback. Without this
            // guard OnSlider would overwrite _stake with the clamped value and lose the held
            // stake.
            _updatingSlider = true;
            _slider.minValue = rules.MinBet;
            _slider.maxValue = Mathf.Max(rules.MinBet, cap);
            _slider.interactable = canBet;
            int stake = Stake(money); // keep the held default
            _slider.value = stake;
            _updatingSlider = false;
            _stakeText.text = "<color=#e5c962>$</color>" + stake.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Mine, and which side it was on.
            int me = ClientMatchState.LocalParticipantId;
            var mine = bets.Bets.FirstOrDefault(b => b.Duel == duel.Index && b.Bettor == me);
            bool yours = me == duel.IdA || me == duel.IdB;
            // Betting needs an open duel, no existing bet by this player on it, permission when
            // the player is one of the duelists, and enough money for the minimum.
            bool allowed = duel.Open && mine is null && (!yours || rules.DuelistsMayBet) && canBet;
            // The payout is computed with this side's pool first; fighter B's call swaps the
            // totals.
            _a.Set(duel.NameA, LivesOf(duel.IdA), duel.TotalA, bets.Bets.Count(b => b.Duel == duel.Index && b.Pick == duel.IdA),
                Payout(rules, stake, duel.TotalA, duel.TotalB), mine?.Pick == duel.IdA ? mine : null, duel.Settled);
            _b.Set(duel.NameB, LivesOf(duel.IdB), duel.TotalB, bets.Bets.Count(b => b.Duel == duel.Index && b.Pick == duel.IdB),
                Payout(rules, stake, duel.TotalB, duel.TotalA), mine?.Pick == duel.IdB ? mine : null, duel.Settled);
            _a.Button.label.text = Language.GetStringFormatted("UCA_BETS_ON", duel.NameA).ToUpperInvariant();
            _b.Button.label.text = Language.GetStringFormatted("UCA_BETS_ON", duel.NameB).ToUpperInvariant();
            _a.Button.button.interactable = allowed;
            _b.Button.button.interactable = allowed;
            // A stored reply message stays visible while betting is still allowed. Otherwise the
            // first matching reason replaces it: closed, own duel, not enough gold. If none
            // applies, the current text is kept.
            if (LastStatus.Length == 0 || !allowed)
            {
                _status.text = !duel.Open ? "<color=#7d7d7d>" + Language.GetString("UCA_BETS_CLOSED") + "</color>"
                    : yours && !rules.DuelistsMayBet ? "<color=#7d7d7d>" + Language.GetString("UCA_BETS_OWN_DUEL") + "</color>"
                    : mine is null && !canBet ? "<color=#7d7d7d>" + Language.GetStringFormatted("UCA_BETS_NEED_GOLD", rules.MinGoldToBet(), rules.MaxBetPercent) + "</color>"
                    : _status.text;
            }
        }

        // The stake survives re-renders and is clamped to the allowed range.
        private int Stake(uint money)
        {
            var rules = BetBook.RulesFromSettings(ClientSettings.Store);
            int cap = (int)Math.Min(int.MaxValue, rules.MaxStake(money));
            // Example: _stake 50, MinBet 10, cap 30 gives 30, and once cap grows to 100 it gives
            // 50 again, because _stake itself is never changed here.
            return Mathf.Clamp(_stake, rules.MinBet, Mathf.Max(rules.MinBet, cap));
        }

        // Snap the drag to gold steps.
        private void OnSlider(float value)
        {
            if (_updatingSlider) return;
            float span = _slider.maxValue - _slider.minValue;
            // The step grows with the range: a span of 500 gives steps of 10, so a drag to 237
            // stores 240. The result is not clamped here, and the stake label only changes on the
            // next Refresh.
            int step = span > 400f ? 10 : span > 100f ? 5 : 1;
            _stake = Mathf.RoundToInt(value / step) * step;
        }

        private void PlaceSelected(bool sideA)
        {
            var bets = ClientDuelState.Bets;
            // Looked up by position; a null result, such as a list that shrank since the last
            // Refresh, means nothing is sent.
            var duel = bets?.Duels.ElementAtOrDefault(_selected);
            if (duel is not null) Place(duel.Index, sideA ? duel.IdA : duel.IdB);
        }

        private static long Payout(BetRules rules, int stake, long onThisSide, long onOtherSide)
            => BetBook.PotentialPayout(rules, stake, onThisSide, onOtherSide);

        // The listed fighter's lives, so Bets needs nothing but the bulletin.
        private static int LivesOf(int id)
            => ClientDuelState.Standings?.Entries.FirstOrDefault(s => s.Id == id)?.Lives ?? 0;

        private static uint Money()
        {
            var master = LocalUserManager.GetFirstLocalUser()?.cachedMaster;
            // The second check uses Unity's object truthiness, so a destroyed master also counts
            // as no money.
            return master != null && master ? master.money : 0;
        }

        // One fighter's card: name, lives, the pool, what you win, your hold on it.
        private sealed class Fighter
        {
            /// <summary>
            /// Filled in by BetsPanel after construction, because the bet buttons are parented to
            /// the duel view, not to the card.
            /// </summary>
            public (Button button, Image image, TextMeshProUGUI label) Button { get; set; }
            private readonly TextMeshProUGUI _name;
            private readonly TextMeshProUGUI _lives;
            private readonly TextMeshProUGUI _pool;
            private readonly TextMeshProUGUI _payout;
            private readonly TextMeshProUGUI _mine;
            private readonly Color _color;

            public Fighter(Transform parent, float x, Color color)
            {
                _color = color;
                var card = UiKit.Image("Fighter", parent, new Vector2(560f, 210f), new Vector2(x, 40f), UiKit.CardDark);
                var v = card.transform;
                UiKit.Image("Glow", v, new Vector2(560f, 120f), new Vector2(0f, 45f), UiKit.WithAlpha(color, 0.18f), UiKit.VerticalFade());
                UiKit.Image("Top", v, new Vector2(560f, 4f), new Vector2(0f, 103f), color);
                _name = UiKit.Text("Name", v, new Vector2(520f, 44f), new Vector2(0f, 62f), 34f, FontStyles.Bold);
                _name.color = color;
                _name.enableAutoSizing = true;
                _name.fontSizeMin = 20f;
                _name.fontSizeMax = 34f;
                _lives = UiKit.Text("Lives", v, new Vector2(520f, 28f), new Vector2(0f, 24f), 20f, FontStyles.Bold);
                _lives.color = new Color(0.95f, 0.35f, 0.40f, 1f);
                _pool = UiKit.Text("Pool", v, new Vector2(520f, 26f), new Vector2(0f, -12f), 19f);
                _pool.color = UiKit.TextMuted;
                _payout = UiKit.Text("Payout", v, new Vector2(520f, 28f), new Vector2(0f, -46f), 21f, FontStyles.Bold);
                _mine = UiKit.Text("Mine", v, new Vector2(520f, 26f), new Vector2(0f, -80f), 19f, FontStyles.Bold);
            }

            public void Set(string name, int lives, long pool, int bettors, long payout, PlacedBet? mine, bool settled)
            {
                _name.text = name;
                _lives.text = Language.GetStringFormatted("UCA_STANDINGS_LIVES", lives).ToUpperInvariant();
                _pool.text = Language.GetStringFormatted("UCA_BETS_SIDE_POOL", pool, bettors);
                _payout.text = Language.GetStringFormatted("UCA_BETS_PAYOUT", payout);
                _payout.color = UiKit.Gold;
                // With no bet the line is empty. A settled bet shows the payout if it is above
                // zero and the lost amount otherwise. An open bet shows its amount in the card's
                // colour, and ToHtmlStringRGB supplies the hex digits after the added "#".
                _mine.text = mine is null
                    ? string.Empty
                    : settled
                        ? (mine.Payout > 0
                            ? "<color=#77d34f>" + Language.GetStringFormatted("UCA_BETS_PAID", mine.Payout) + "</color>"
                            : "<color=#e9493a>" + Language.GetStringFormatted("UCA_BETS_LOST", mine.Amount) + "</color>")
                        : "<color=#" + ColorUtility.ToHtmlStringRGB(_color) + ">" + Language.GetStringFormatted("UCA_BETS_YOURS_SHORT", mine.Amount) + "</color>";
            }
        }
    }
}
