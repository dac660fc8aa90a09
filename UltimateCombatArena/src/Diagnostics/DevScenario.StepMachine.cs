/*
 * Drives a self-started match through a per-frame state machine in Update, moving `_step` forward
 * with Next and handing the longer phases to coroutines. Those coroutines report completion
 * through the shared `_shopCheck` object. While the scenario is running, Unity error logs are
 * collected into `_errors`. Farming is measured by BeginMeasure, which sets baselines and hooks
 * rewards and deaths; Sample then tracks monster positions and targets, and KillSome forces kills
 * after a fixed time. The consumed-item restore is checked by CheckRoundRestore once a later round
 * has started. Every failure and exception ends with Conclude.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using RoR2;
using RoR2.CharacterAI;
using UltimateCombatArena.Arenas;
using UltimateCombatArena.Core.Match;
using UltimateCombatArena.Match;
using UltimateCombatArena.Networking;
using UltimateCombatArena.Spawning;
using UltimateCombatArena.UI;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace UltimateCombatArena.Diagnostics;

/// <summary>A test that starts a match by itself (the game-mode lobby needs participants,
/// but nobody joins a one-developer game). It goes through the opening lobby, farming,
/// one more round and the ending, and logs its checks as one verdict.
/// All checks live here: a check like whether a monster had a valid target, or whether
/// a player really got an item, is not in the modules it measures.</summary>
internal sealed partial class DevScenario : MonoBehaviour
{
    public static void Attach(GameObject host, bool quitWhenDone, bool duelTest = false,
        bool botTest = false, bool menuTest = false, MultiplayerRole multiplayer = MultiplayerRole.None,
        bool multiplayerBaseline = false, bool ceremonyTest = false)
    {
        DevScenario scenario = host.AddComponent<DevScenario>();
        scenario._quitWhenDone = quitWhenDone;
        // The bot, menu and ceremony tests all run through the Duel step, so any one of them turns
        // on `_duelTest`; for example, `menuTest` alone makes `_duelTest` true even though
        // `duelTest` is false.
        scenario._duelTest = duelTest || botTest || menuTest || ceremonyTest;
        scenario._ceremonyTest = ceremonyTest;
        scenario._botTest = botTest;
        scenario._menuTest = menuTest;
        scenario._mpRole = multiplayer;
        scenario._mpBaseline = multiplayerBaseline;
        Log.Warning($"[DevScenario] {scenario.Name} is enabled: the game will start a test match automatically.");
    }

    /// <summary>
    /// The multiplayer role wins over every other flag and its name is appended to the prefix.
    /// Otherwise the flags are checked in a fixed order: a run with both `menuTest` and `botTest`
    /// set is named MenuTest.
    /// </summary>
    private string Name => _mpRole != MultiplayerRole.None
        ? (_mpBaseline ? "MultiplayerBaseline" : "Multiplayer") + _mpRole
        : _menuTest ? "MenuTest" : _ceremonyTest ? "CeremonyTest" : _botTest ? "BotTest" : _duelTest ? "DuelTest" : "FarmingTest";

    // ---- round restore ----

    /// <summary>The eliminated party member keeps the used-up items; the restore target gets them back.</summary>
    private void CheckRoundRestore()
    {
        // A negative `_restoreDioBefore` means no restore is armed, so nothing is checked until a
        // count of zero or more and a target have been recorded.
        if (_restoreDioBefore < 0 || _restoreTarget == null) return;
        // The second test uses Unity's bool conversion to catch a master that has been destroyed
        // but is not C# null.
        Inventory inventory = _restoreTarget.Master != null && _restoreTarget.Master ? _restoreTarget.Master.inventory : null;
        int dio = inventory != null ? inventory.GetItemCountPermanent(ItemCatalog.FindItemIndex("ExtraLife")) : -1;
        int usedUp = inventory != null ? inventory.GetItemCountPermanent(ItemCatalog.FindItemIndex("ExtraLifeConsumed")) : -1;
        EquipmentIndex equipment = FirstEquipment(inventory);
        // To pass, the Dio's count must rise by exactly two, because both used-up copies come
        // back: a count of 1 before must read 3 afterwards. No used-up copies may remain, and the
        // equipment must be back to BossHunter. A missing inventory yields -1 counts and fails the
        // check.
        Check(inventory != null && dio == _restoreDioBefore + 2 && usedUp == 0
            && equipment == EquipmentCatalog.FindEquipmentIndex("BossHunter"),
            $"restore at the round start: {_restoreTarget.Core.DisplayName}'s Dio's Best Friend {_restoreDioBefore} -> {dio} (used-up {usedUp}), equipment "
            + (equipment != EquipmentIndex.None ? EquipmentCatalog.GetEquipmentDef(equipment).name : "none")
            + "; pairs found: " + string.Join(", ", ConsumedItemRestorer.Pairs));
        // The eliminated-player half runs only when one was recorded and its master still exists.
        if (_eliminatedPlayer?.Master != null && _eliminatedPlayer.Master)
        {
            Inventory eliminated = _eliminatedPlayer.Master.inventory;
            int eliminatedUsedUp = eliminated.GetItemCountPermanent(ItemCatalog.FindItemIndex("ExtraLifeConsumed"));
            EquipmentIndex eliminatedEquipment = FirstEquipment(eliminated);
            // The eliminated member must still hold both used-up copies and the consumed form of
            // the equipment, proving the restore touched only the target.
            Check(eliminatedUsedUp == 2 && eliminatedEquipment == EquipmentCatalog.FindEquipmentIndex("BossHunterConsumed"),
                $"restore at the round start: the eliminated {_eliminatedPlayer.Core.DisplayName}'s items stay used up (used-up Dio's {eliminatedUsedUp}, equipment "
                + (eliminatedEquipment != EquipmentIndex.None ? EquipmentCatalog.GetEquipmentDef(eliminatedEquipment).name : "none") + ")");
        }
        // Disarms everything so the check runs once for each time it is armed.
        _restoreDioBefore = -1;
        _restoreTarget = null;
        _eliminatedPlayer = null;
    }

    /// <summary>Gives two used-up items and the given equipment; returns the Dio's count before.</summary>
    private static int GiveUsedUp(Inventory inventory, ItemIndex consumed, EquipmentIndex tricorn)
    {
        // The count is read before giving, so the caller can expect exactly this value plus two
        // after the restore.
        int dioBefore = inventory.GetItemCountPermanent(ItemCatalog.FindItemIndex("ExtraLife"));
        inventory.GiveItemPermanent(consumed, 2);
        // Slot zero is the first equipment slot, the same one FirstEquipment reads back.
        EquipmentLocation slot = EquipmentLocation.zero;
        inventory.SetEquipmentIndex(tricorn, ref slot);
        return dioBefore;
    }

    private static EquipmentIndex FirstEquipment(Inventory inventory)
    {
        EquipmentLocation slot = EquipmentLocation.zero;
        // A null inventory reports None, so the equipment comparisons fail instead of throwing.
        if (inventory == null) return EquipmentIndex.None;
        return inventory.GetEquipment(ref slot).equipmentIndex;
    }

    /// <summary>
    /// Subscribing only while enabled pairs with OnDisable, so a disabled or destroyed component
    /// stops receiving log callbacks.
    /// </summary>
    private void OnEnable() => Application.logMessageReceived += OnUnityLog;
    private void OnDisable() => Application.logMessageReceived -= OnUnityLog;

    // ---- unexpected errors and exceptions ----

    // Errors, asserts and uncaught exceptions during the run.
    private void OnUnityLog(string condition, string stackTrace, LogType type)
    {
        // Drops everything after Done, every log type except errors, asserts and exceptions, and
        // any message containing one of the KnownVanillaErrors substrings (ordinal match).
        if (_step == Step.Done || type is not (LogType.Error or LogType.Assert or LogType.Exception)
            || KnownVanillaErrors.Any(k => condition.IndexOf(k, StringComparison.Ordinal) >= 0))
        {
            return;
        }
        // The first non-blank line of the stack trace serves as the location; it is empty when
        // Unity supplies no trace.
        string place = (stackTrace ?? string.Empty).Split('\n').FirstOrDefault(l => l.Trim().Length > 0) ?? string.Empty;
        _errors.Add($"{type}: {condition} @ {place.Trim()}");
    }

    private void Update()
    {
        if (_step == Step.Done) return;
        // Unscaled time keeps step timeouts running even when the game's time scale is changed or
        // paused.
        _stepTime += Time.unscaledDeltaTime;
        // Multiplayer roles run their own loop and never reach the single-player timeout or steps
        // below.
        if (_mpRole != MultiplayerRole.None)
        {
            UpdateMultiplayer();
            return;
        }
        // the duel step plays whole matches and gets a longer limit
        float limit = _step == Step.Duel ? (_botTest ? 1100f : _ceremonyTest ? 600f : 420f) : StepTimeout;
        // Limits are 1100 s for the bot test, 600 s for the ceremony test and 420 s for other
        // duels; every other step uses StepTimeout. EndRun is exempt because it has its own short
        // exit below.
        if (_stepTime > limit && _step != Step.EndRun)
        {
            Fail($"Timed out in step {_step}.");
            Conclude();
            return;
        }
        // Any exception from a step fails and concludes at once, instead of throwing again every
        // frame.
        try
        {
            switch (_step)
            {
                case Step.WaitTitle:
                    // Called every frame until the title scene is ready.
                    SkipIntroLikeAPlayer();
                    // Waits five seconds on the title scene and for the console to exist before
                    // sending commands.
                    if (SceneManager.GetActiveScene().name == "title" && _stepTime > 5f && RoR2.Console.instance)
                    {
                        // Only the menu test uses the classic mode; every other scenario requests
                        // UcaRun.
                        Submit($"gamemode {(_menuTest ? "ClassicRun" : "UcaRun")}");
                        Submit("host 0");
                        Next(Step.WaitLobby);
                    }
                    break;
                case Step.WaitLobby:
                    // Picks the survivor through the lobby's own request, as a player would.
                    if (_duelTest && !_botTest && !_bodyChosen && PreGameController.instance
                        && NetworkServer.active && _stepTime > 1f
                        && NetworkUser.readOnlyLocalPlayersList.Count > 0)
                    {
                        // The flag is set before the request, so it is sent once; the bot test
                        // never picks a survivor.
                        _bodyChosen = true;
                        NetworkUser.readOnlyLocalPlayersList[0].CallCmdSetBodyPreference(
                            BodyCatalog.FindBodyIndex("EngiBody"));
                    }
                    // The menu test branches off before the game-mode check, so its ClassicRun
                    // lobby is never rejected as not being UcaRun.
                    if (_menuTest && PreGameController.instance && NetworkServer.active && _stepTime > 4f)
                    {
                        _shopCheck = new ShopCheck();
                        StartCoroutine(MenuRoutine(_shopCheck));
                        Next(Step.Duel);
                    }
                    else if (PreGameController.instance && NetworkServer.active && _stepTime > 4f)
                    {
                        string gameMode = GameModeCatalog.GetGameModeName(PreGameController.instance.gameModeIndex);
                        if (gameMode != "UcaRun")
                        {
                            Fail($"The lobby uses '{gameMode}' instead of 'UcaRun'.");
                            Conclude();
                            return;
                        }
                        // What the in-game Start button does.
                        typeof(PreGameController).GetMethod("StartRun",
                            BindingFlags.Instance | BindingFlags.NonPublic)?.Invoke(PreGameController.instance, null);
                        // Duel variants stay in the Duel step until their coroutine finishes; the
                        // farming scenario goes on to the opening lobby.
                        if (_duelTest)
                        {
                            _shopCheck = new ShopCheck();
                            // When several flags are set, ceremony wins over bot, and bot wins
                            // over the plain duel.
                            StartCoroutine(_ceremonyTest ? CeremonyRoutine(_shopCheck) : _botTest ? BotRoutine(_shopCheck) : DuelRoutine(_shopCheck));
                            Next(Step.Duel);
                        }
                        else
                        {
                            Next(Step.OpeningLobby);
                        }
                    }
                    break;
                case Step.Duel:
                    // Completion is signalled only through `Done` on the ShopCheck the coroutine
                    // was given.
                    if (_shopCheck?.Done == true)
                    {
                        _shopCheck = null;
                        // the menu test may have no run to end
                        if (Run.instance)
                        {
                            Submit("run_end");
                        }
                        Next(Step.EndRun);
                    }
                    break;
                case Step.OpeningLobby:
                    UcaMatchController opening = UcaMatchController.Instance;
                    // The null `_shopCheck` guard starts the opening-lobby coroutine only once,
                    // and only in the round-0 lobby with a registry present.
                    if (_shopCheck == null && opening != null && opening.Phase == MatchPhase.Preparation
                        && opening.Round == 0 && opening.Registry != null)
                    {
                        _shopCheck = new ShopCheck();
                        StartCoroutine(OpeningLobbyRoutine(_shopCheck));
                    }
                    if (_shopCheck?.Done == true)
                    {
                        _shopCheck = null;
                        Next(Step.WaitFarming);
                    }
                    break;
                case Step.WaitFarming:
                    UcaMatchController match = UcaMatchController.Instance;
                    // Also waits one second into the step, so farming has settled before the
                    // baselines are taken.
                    if (match != null && match.Phase == MatchPhase.Farming && match.Runner != null
                        && match.Registry != null && match.Rewards != null && _stepTime > 1f)
                    {
                        BeginMeasure(match);
                        Next(Step.Measure);
                    }
                    break;
                case Step.Measure:
                    // Sample throttles itself, so calling it every frame takes only two samples
                    // per second.
                    Sample();
                    // Whether a player can buy while farming.
                    if (!_farmingBuyTried && _stepTime >= 3f) TryBuyDuringFarming();
                    // Bodies that arrive late during farming must stand on the player's own arena.
                    if (!_lateBodyFarmChecked && _stepTime >= 0.3f && _player != null
                        && UcaMatchController.Instance != null)
                    {
                        // The flag is set before the coroutine starts, so the check is launched
                        // once. The lambda keeps the arena found at this moment.
                        _lateBodyFarmChecked = true;
                        ArenaInstance own = ArenaWorld.Get(_player.Arena);
                        StartCoroutine(LateBodyCheck(UcaMatchController.Instance, "farming",
                            b => own != null && own.Contains(b.footPosition, ArenaWorld.Template, 1f)));
                    }
                    // The step is reached more than 1 s after farming begins, so 1.5 s into
                    // Measure is about 2.5 s into farming. At that point no wave may have started
                    // on the player's arena, and the HUD must still say it is before the first
                    // wave.
                    if (!_firstWaveChecked && _stepTime >= 1.5f && _player != null)
                    {
                        _firstWaveChecked = true;
                        UcaMatchController current = UcaMatchController.Instance;
                        FarmStatusMessage f = ClientDuelState.Farm;
                        Check(current?.Runner != null && current.Runner.StartedWavesOn(_player.Arena) == 0 && f is { BeforeFirstWave: true },
                            $"the first wave waits for its delay: {current?.Runner?.StartedWavesOn(_player.Arena)} waves started ~2.5 s into farming; HUD '{FarmHud.Text}'");
                    }
                    // Some seconds into farming: not from the instant it begins (the numbers haven't arrived yet).
                    if (!_farmHudChecked && _stepTime >= 6f)
                    {
                        _farmHudChecked = true;
                        FarmStatusMessage f = ClientDuelState.Farm;
                        // Passes only if the HUD is shown, its wave total equals the plan's wave
                        // count, and at least wave 1 has begun.
                        bool ok = FarmHud.Visible && f != null && f.Waves == UcaMatchController.Instance?.Runner?.Plan.Waves.Count && f.Wave >= 1;
                        Check(ok, $"farm HUD: '{FarmHud.Text}' (wave {f?.Wave}/{f?.Waves}, left {f?.Remaining})");
                        // The monster level line.
                        UcaMatchController controller = UcaMatchController.Instance;
                        if (controller != null) CheckMonsterLevelHud(controller, controller.Round, farming: true);
                        // A screenshot of the farm HUD.
                        StartCoroutine(Capture("15-farm-hud"));
                    }
                    // KillSome sets `_killsDone` itself, so this fires once.
                    if (!_killsDone && _stepTime >= KillAtSecond)
                    {
                        KillSome();
                    }
                    // A return to the lobby phase means farming has ended: the farming results are
                    // evaluated and the lobby coroutine takes over.
                    if (UcaMatchController.Instance?.Phase == MatchPhase.Preparation)
                    {
                        Evaluate();
                        Next(Step.Lobby);
                        _shopCheck = new ShopCheck();
                        StartCoroutine(LobbyRoutine(_shopCheck));
                    }
                    break;
                case Step.Lobby:
                    if (_shopCheck?.Done == true)
                    {
                        _shopCheck = null;
                        Next(Step.WaitRound2);
                    }
                    break;
                case Step.WaitRound2:
                    UcaMatchController round2 = UcaMatchController.Instance;
                    // Waits for round 2 farming, more than six seconds into the step, with at
                    // least one wave started, so the round-2 plan and spawns exist before they are
                    // evaluated.
                    if (round2 != null && round2.Phase == MatchPhase.Farming && round2.Round == 2 && round2.Runner != null
                        && _stepTime > Round2ObserveSeconds && round2.Runner.StartedWaves > 0)
                    {
                        EvaluateRound2(round2);
                        // one round is enough to prove the points across rounds; then to the pass's conclusion
                        Submit("run_end");
                        Next(Step.EndRun);
                    }
                    break;
                case Step.EndRun:
                    // Concludes once the run is gone, or after a short wait.
                    if (!Run.instance || _stepTime > ShortFarmSeconds) Conclude();
                    break;
            }
        }
        catch (Exception e)
        {
            Fail($"Scenario exception: {e}");
            Conclude();
        }
    }

    // ---- farming ----

    private void BeginMeasure(UcaMatchController match)
    {
        // The first human participant is the one measured; the arena check below fails if there is
        // none or it has no body.
        _player = match.Registry.Humans.FirstOrDefault();
        CharacterBody body = _player?.Body;
        ArenaInstance own = _player != null ? ArenaWorld.Get(_player.Arena) : null;
        Line($"participants: {match.Registry.Count} ({string.Join(", ", match.Registry.All.Select(p => $"{p.Core.DisplayName}->{p.Arena}"))}), arenas built: {ArenaWorld.All.Count}");
        Line($"navigation: {ArenaWorld.LastNavigationReport}");
        Line($"plan round {match.Runner.Plan.Round}: {match.Runner.Plan.Waves.Count} waves, {match.Runner.Plan.TotalSpawns} monsters, {match.Runner.Plan.TotalElites} elites, checksum {match.Runner.Plan.Checksum():X16}");
        Check(_player != null && body != null && own != null && own.Contains(body.footPosition, ArenaWorld.Template, 1f),
            $"player '{_player?.Core.DisplayName}' is on own arena {_player?.Arena} at {(body ? body.footPosition.ToString() : "no body")}");
        if (body != null)
        {
            // Deliberate: a death would end the measurement run (game over).
            body.healthComponent.godMode = true;
        }
        // Ledger gold and experience are saved as baselines, so later reward checks compare
        // differences.
        _goldAtStart = match.Rewards.Ledger.GetBalance(_player.Id);
        _xpAtStart = _player.Experience;
        // The money shown on the HUD must equal the ledger balance at the start.
        Check(_player.Master != null && _player.Master.money == (uint)_goldAtStart,
            $"starting gold {_goldAtStart}, HUD money {_player.Master?.money}");
        // Every reward event is recorded as a (monster, gold) pair, to be matched against kills
        // later.
        match.Rewards.MonsterRewarded += (participant, monster, gold) => _rewards.Add((monster, gold));
        GlobalEventManager.onCharacterDeathServer += OnPlayerKill;
        // Kept so the round-2 plan can be compared with round 1.
        _round1Checksum = match.Runner.Plan.Checksum();
    }

    private void Sample()
    {
        // A countdown in unscaled time; after each sample it resets to 0.5 s.
        _sampleTimer -= Time.unscaledDeltaTime;
        if (_sampleTimer > 0f || _player == null) return;
        _sampleTimer = SampleInterval;
        UcaMatchController match = UcaMatchController.Instance;
        CharacterBody body = _player.Body;
        ArenaInstance own = ArenaWorld.Get(_player.Arena);
        // The second body test catches a destroyed Unity object that is not C# null.
        if (match?.Runner == null || body == null || !body || own == null) return;
        // ToList takes a snapshot, so monsters dying during the loop don't change the collection
        // being iterated.
        foreach (SpawnedMonster monster in match.Runner.AliveOn(_player.Arena).ToList())
        {
            CharacterBody monsterBody = monster.Master ? monster.Master.GetBody() : null;
            if (monsterBody == null || !monsterBody) continue;
            // Tracks are keyed by master and start at the first sighted position, so the first
            // jump measured is zero.
            if (!_tracks.TryGetValue(monster.Master, out MonsterTrack track))
            {
                track = new MonsterTrack(monster.Spawn.MonsterKey, monsterBody.footPosition);
                _tracks[monster.Master] = track;
            }
            // MaxJump is the largest move between two samples about 0.5 s apart. LeftArena stays
            // true once any sample is outside the arena. Closest is the smallest distance to the
            // player.
            track.MaxJump = Mathf.Max(track.MaxJump, Vector3.Distance(track.Last, monsterBody.footPosition));
            track.Last = monsterBody.footPosition;
            track.LeftArena |= !own.Contains(monsterBody.footPosition, ArenaWorld.Template, 1f);
            track.Closest = Mathf.Min(track.Closest, Vector3.Distance(monsterBody.footPosition, body.footPosition));
            BaseAI ai = monster.Master.AiComponents.FirstOrDefault();
            _monsterSamples++;
            // The ratio of `_targetSamples` to `_monsterSamples` gives the share of samples in
            // which a monster's first AI was targeting the player's body.
            if (ai != null && ai.currentEnemy?.gameObject == body.gameObject)
            {
                _targetSamples++;
            }
        }
    }

    /// <summary>Records the monsters the player killed.</summary>
    private void OnPlayerKill(DamageReport report)
    {
        // Only deaths whose attacker is the player's own master are counted.
        if (_player?.Master != null && report.attackerMaster == _player.Master && report.victimMaster != null)
        {
            _killedByPlayer.Add(report.victimMaster);
        }
    }

    private void KillSome()
    {
        // The flag is set before the early return, so a missing runner or body does not cause a
        // retry every frame.
        _killsDone = true;
        UcaMatchController match = UcaMatchController.Instance;
        CharacterBody body = _player?.Body;
        if (match?.Runner == null || body == null) return;
        List<SpawnedMonster> alive = match.Runner.AliveOn(_player.Arena).ToList();
        // every monster of the first wave, topped up to four from the later ones: the
        // job is to prove rewards, not to play out a round by hand
        List<SpawnedMonster> pick = alive.Where(m => m.Wave == 0).ToList();
        pick.AddRange(alive.Where(m => m.Wave != 0).Take(Math.Max(0, KillsToMake - pick.Count)));
        foreach (SpawnedMonster monster in pick)
        {
            CharacterBody monsterBody = monster.Master.GetBody();
            if (monsterBody == null || !monsterBody) continue;
            // Recorded before the kill, so the test's own kills are known when rewards are
            // compared.
            _killedByTest.Add(monster.Master);
            // The player's body is passed as both killer and inflictor, so the death is credited
            // to the player and reaches OnPlayerKill and the reward hook.
            monsterBody.healthComponent.Suicide(body.gameObject, body.gameObject);
        }
        Log.Info($"[DevScenario] Killed {_killedByTest.Count} monsters on {_player.Arena} as the player.");
    }
}
