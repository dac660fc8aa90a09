/*
 * Drives a scripted two-instance multiplayer test, called every frame through UpdateMultiplayer:
 * the host and the client each walk the same step machine from the title screen through the lobby
 * into the match, using console commands as a player would. In the match, each phase compares a
 * body's position with the place it should be in, stores each verdict once under a key, and
 * ConcludeMultiplayer fails every expected key that never got a verdict. The host bans the
 * client's preferred survivor before starting and later checks the replacement, while the client
 * checks its own body and roster menu. A baseline mode runs the plain game mode and only ends the
 * run. A separate coroutine films the ceremony camera per frame and uses an off-screen probe
 * camera to measure regions where nothing was drawn.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using RoR2;
using UltimateCombatArena.Arenas;
using UltimateCombatArena.Characters;
using UltimateCombatArena.Core.Chests;
using UltimateCombatArena.Core.Configuration;
using UltimateCombatArena.Core.Match;
using UltimateCombatArena.Endgame;
using UltimateCombatArena.Match;
using UltimateCombatArena.Networking;
using UltimateCombatArena.UI;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace UltimateCombatArena.Diagnostics
{
    internal sealed partial class DevScenario : MonoBehaviour
    {
        /// <summary>
        /// Host side of the baseline. _mpBodiesTime only grows on frames where two bodies exist, so
        /// the 10 s count is time with both bodies, not wall-clock time since the first sighting;
        /// the zero test logs the announcement only on the first counted frame.
        /// </summary>
        private void UpdateBaselineRun()
        {
            Run run = RoR2.Run.instance;
            // With no run, a run that was seen before means the scenario is over; before the first
            // run appears, it just keeps waiting.
            if (!run)
            {
                if (_mpWasInRun)
                    ConcludeMultiplayer();
                return;
            }
            _mpWasInRun = true;
            // Counts players whose master currently has a body; Unity's bool conversion skips
            // destroyed controllers and masters.
            int bodies = PlayerCharacterMasterController.instances.Count(p => p && p.master && p.master.GetBody());
            if (bodies < 2)
                return;
            if (_mpBodiesTime == 0f)
                Line("baseline: both players have a body in the normal run (" + run.GetType().Name + ")");
            _mpBodiesTime += Time.unscaledDeltaTime;
            // Once both bodies have existed for 10 s, the run is ended through the game's own command.
            if (_mpBodiesTime > 10f && !_mpKilled)
            {
                _mpKilled = true;
                Submit("run_end");
            }
        }

        /// <summary>
        /// Per-frame entry for both roles. _mpTime is never reset between steps, so
        /// MultiplayerTimeout bounds the whole scenario rather than one step. An exception from a
        /// step ends the scenario with a failure instead of being thrown again every frame.
        /// </summary>
        private void UpdateMultiplayer()
        {
            _mpTime += Time.unscaledDeltaTime;
            if (_mpTime > MultiplayerTimeout)
            {
                Fail($"Timed out after {MultiplayerTimeout} s in step {_mpStep}.");
                ConcludeMultiplayer();
                return;
            }
            try
            {
                if (_mpRole == DevScenario.MultiplayerRole.Host)
                    UpdateMultiplayerHost();
                else
                    UpdateMultiplayerClient();
            }
            catch (Exception exception)
            {
                Fail("Scenario exception: " + exception);
                ConcludeMultiplayer();
            }
        }

        /// <summary>
        /// Resetting _stepTime makes each step's own waits (5 s on the title, 200 s in the lobby,
        /// 20 s before a reconnect) count from the moment that step begins.
        /// </summary>
        private void MpNext(DevScenario.MpStep step)
        {
            Log.Info($"[DevScenario] {_mpStep} -> {step}");
            _mpStep = step;
            _stepTime = 0f;
        }

        private void UpdateMultiplayerHost()
        {
            switch (_mpStep)
            {
                case MpStep.Title:
                    // The game's own start procedure: gamemode first, then host.
                    if (SceneManager.GetActiveScene().name != "title" || _stepTime <= 5f || !RoR2.Console.instance)
                        break;
                    Submit("gamemode " + (_mpBaseline ? "ClassicRun" : "UcaRun"));
                    Submit("host 1");
                    // Lobby is entered right after submitting, and that step then waits until
                    // PreGameController and the server are both up.
                    MpNext(MpStep.Lobby);
                    break;
                case MpStep.Lobby:
                    if (!PreGameController.instance || !UnityEngine.Networking.NetworkServer.active)
                        break;
                    if (!_mpLobbyAnnounced)
                    {
                        _mpLobbyAnnounced = true;
                        Log.Info("[DevScenario] Multiplayer host: lobby open, waiting for the client.");
                    }
                    if (NetworkUser.readOnlyInstancesList.Count < 2)
                    {
                        // The client may still be loading; it counts as joined only after a
                        // continuous 4 s of two users in the lobby, not by count alone.
                        _mpBothInLobby = 0f;
                        // The 200 s limit counts from entering the Lobby step, so it includes the
                        // time the client spent loading and connecting.
                        if (_stepTime > 200f)
                        {
                            Fail("the client did not join the lobby in 200 s");
                            ConcludeMultiplayer();
                        }
                        break;
                    }
                    _mpBothInLobby += Time.unscaledDeltaTime;
                    if (_mpBothInLobby <= 4f)
                        break;
                    Line("lobby: " + string.Join(", ", NetworkUser.readOnlyInstancesList.Select(u => $"{u.userName} ({u.id})")));
                    // The ban is written before StartRun so that the preset in effect for the
                    // match already contains it.
                    BanClientSurvivor();
                    // StartRun is non-public, so it is called by reflection; if the lookup yields
                    // null, nothing is invoked and the step still moves to Match.
                    typeof(PreGameController).GetMethod("StartRun", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.Invoke(PreGameController.instance, null);
                    MpNext(MpStep.Match);
                    break;
                case MpStep.Match:
                    UpdateMultiplayerHostMatch();
                    break;
            }
        }

        /// <summary>
        /// Films the ceremony the way a player sees it: one frame per rendered frame of the real
        /// rendering camera, with the curtain/fade level that was on screen at that moment.
        /// </summary>
        private System.Collections.IEnumerator RecordCeremony()
        {
            _recording = true;
            // Each recording starts from empty lists and a zero probe count, so its results
            // describe only this ceremony.
            _frames.Clear();
            _voids.Clear();
            _probes = 0;
            float start = Time.unscaledTime;
            float last = start;
            float nextProbe = 0f;
            while (_recording)
            {
                // Waiting for the end of the frame samples the camera after rendering, once per
                // rendered frame.
                yield return new WaitForEndOfFrame();
                Camera? camera = LocalUserManager.GetFirstLocalUser()?.cameraRigController?.sceneCam;
                float now = Time.unscaledTime;
                // The null test covers a missing rig and the Unity test a destroyed camera. A
                // skipped frame still moves last forward, so the next frame's delta does not
                // include the gap.
                if (camera == null || !camera)
                {
                    last = now;
                    continue;
                }
                Transform t = camera.transform;
                // The on-screen cover is whichever of fade and curtain is higher.
                float level = Mathf.Max(CeremonyHud.FadeAlpha, CeremonyHud.CurtainAlpha);
                bool engaged = CeremonyDirector.CameraEngaged;

                // Whether the camera sits inside world geometry: a small sphere about the camera
                // against the world layer.
                bool insideVoid = DungeonWorld.Root != null && Physics.CheckSphere(t.position, 0.2f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);

                // The first time value is measured from the start of recording; the second is the
                // gap since the previous recorded or skipped frame.
                _frames.Add(new CeremonyFrame(now - start, now - last, t.position, t.rotation, camera.fieldOfView, level, ClientMatchState.Phase, engaged, insideVoid));
                last = now;

                // While the ceremony camera is engaged and the view is not faded out, probe at
                // most every 0.5 s how the pixels of the rendering camera are distributed.
                if (engaged && level < 0.9f && DungeonWorld.Root != null && now >= nextProbe)
                {
                    nextProbe = now + ProbeEverySeconds;
                    // Passes the frame just added, so the sample shares its time, phase and
                    // position.
                    ProbeVoid(camera, _frames[_frames.Count - 1]);
                }
            }
            // Reached only once _recording has turned false. After Destroy, Unity's == null
            // reports true for these fields, so the next ProbeVoid builds them again.
            if (_probeCamera != null)
                Destroy(_probeCamera.gameObject);
            if (_probeTarget != null)
            {
                _probeTarget.Release();
                Destroy(_probeTarget);
            }
            if (_probeRead != null)
                Destroy(_probeRead);
        }

        /// <summary>
        /// Renders the view again with a magenta clear (a separate camera and RenderTexture, so the
        /// game's own camera is not disturbed) and records how much of the image nothing was drawn
        /// in, and in which direction.
        /// </summary>
        private void ProbeVoid(Camera source, CeremonyFrame frame)
        {
            // Created lazily on the first probe. The holder survives scene loads, and the camera
            // stays disabled so it renders only through the explicit Render call below.
            if (_probeCamera == null)
            {
                GameObject holder = new GameObject("UCA_VoidProbe");
                DontDestroyOnLoad(holder);
                _probeCamera = holder.AddComponent<Camera>();
                _probeCamera.enabled = false;
                _probeTarget = new RenderTexture(ProbeWidth, ProbeHeight, 24, RenderTextureFormat.ARGB32);
                _probeRead = new Texture2D(ProbeWidth, ProbeHeight, TextureFormat.RGB24, false);
            }
            Camera probe = _probeCamera!;
            // CopyFrom takes the source's transform, field of view and other settings, including
            // its enabled state, target and clear settings; those are therefore set again
            // afterwards.
            probe.CopyFrom(source);
            probe.enabled = false;
            probe.targetTexture = _probeTarget;
            probe.clearFlags = CameraClearFlags.SolidColor;
            probe.backgroundColor = Color.magenta;
            // The far plane is capped at ProbeFarClip, so geometry beyond that distance also shows
            // the clear colour and is counted.
            probe.farClipPlane = Mathf.Min(source.farClipPlane, ProbeFarClip);
            probe.Render();
            // ReadPixels reads from the active render texture, so the probe target is made active
            // and the previous one is restored straight after.
            RenderTexture? before = RenderTexture.active;
            RenderTexture.active = _probeTarget;
            _probeRead!.ReadPixels(new Rect(0, 0, ProbeWidth, ProbeHeight), 0, 0, false);
            _probeRead.Apply(false);
            RenderTexture.active = before;
            _probes++;

            // Magenta here is the clear colour: the share of the image in which nothing was
            // drawn, and where it is relative to the centre of the view.
            Color32[] pixels = _probeRead.GetPixels32();
            int magenta = 0;
            int[] byDirection = new int[9];
            for (int i = 0; i < pixels.Length; i++)
            {
                Color32 c = pixels[i];
                // A pixel counts as magenta only if red and blue are above 240 and green is below
                // 16, which allows slight colour shifts.
                if (c.r <= 240 || c.g >= 16 || c.b <= 240)
                    continue;
                magenta++;
                // Maps the pixel to a cell of a 3x3 grid. Readback rows start at the bottom, so y
                // is flipped to make index 0 top-left. For a 90x60 image, i = 5000 gives column 50
                // and row 55, so x = 150/90 = 1 and y = 165/60 = 2, and the index is (2-2)*3+1 =
                // 1, "top".
                int x = i % ProbeWidth * 3 / ProbeWidth;
                int y = i / ProbeWidth * 3 / ProbeHeight;
                byDirection[(2 - y) * 3 + x]++;
            }
            float share = (float)magenta / pixels.Length;
            // A share below 0.05 % adds no sample and saves no picture.
            if (share < 0.0005f)
                return;

            string[] names = { "top-left", "top", "top-right", "left", "centre", "right", "bottom-left", "bottom", "bottom-right" };
            // Names up to three non-empty cells, largest count first; cells with equal counts keep
            // grid order because OrderByDescending is stable.
            string directions = string.Join(" ", byDirection
                .Select((n, k) => (n, k))
                .Where(c => c.n > 0)
                .OrderByDescending(c => c.n)
                .Take(3)
                .Select(c => names[c.k]));
            // The position is stored relative to DungeonWorld.Origin.
            VoidSample sample = new VoidSample(frame.Time, frame.Phase, share, directions, frame.Position - DungeonWorld.Origin);
            _voids.Add(sample);

            // The first twelve such frames are also saved as pictures.
            if (_voids.Count <= 12)
            {
                // Count is read after the Add, so files are numbered 01 to 12 and carry the phase
                // name.
                string shots = Path.Combine(Paths.BepInExRootPath, "UCA-screens");
                Directory.CreateDirectory(shots);
                File.WriteAllBytes(Path.Combine(shots, $"void-{_voids.Count:00}-{frame.Phase}.png"), _probeRead.EncodeToPNG());
            }
        }

        private void UpdateMultiplayerHostMatch()
        {
            if (_mpBaseline)
            {
                UpdateBaselineRun();
                return;
            }
            UcaMatchController? match = UcaMatchController.Instance;
            // Without a match controller or registry, the match may not have been set up yet; a
            // run that existed and is now gone ends the scenario.
            if (match == null || match.Registry == null)
            {
                if (_mpWasInRun && !Run.instance)
                    ConcludeMultiplayer();
                return;
            }
            _mpWasInRun = true;

            // The client is the human whose master is not the local player's.
            CharacterMaster? mine = LocalUserManager.GetFirstLocalUser()?.cachedMaster;
            // Any human whose master differs from the local user's master counts as the client;
            // with two players, that is the only other one.
            MatchParticipant? client = match.Registry.Humans.FirstOrDefault(p => p.Master != mine);
            if (client == null)
            {
                Fail($"the match has no participant for the client ({match.Registry.Humans.Count()} humans)");
                ConcludeMultiplayer();
                return;
            }
            TrackPhase(match.PhaseSerial, $"phase {match.Phase}, round {match.Round}");
            // Reapplied every frame, so bodies that respawn or are replaced between phases are
            // covered too.
            foreach (MatchParticipant human in match.Registry.Humans)
            {
                CharacterBody? own = human.Body;
                if (own == null || !own || !own.healthComponent)
                    continue;
                // Every human body is kept invulnerable; the client's only until the kill below.
                if (!_mpKilled || human != client)
                    own.healthComponent.godMode = true;
            }
            CharacterBody? body = client.Body;
            switch (match.Phase)
            {
                case MatchPhase.Preparation:
                    // ExpectPlace returns true once a verdict exists, whether it passed or failed,
                    // so the ban check and a single ready request follow even after a failed hub
                    // check.
                    if (ExpectPlace(body, $"lobby round {match.Round}", "the hub", ArenaWorld.IsInHub, 30f, "client body (host copy)"))
                    {
                        CheckClientBanOnHost(client);
                        ReadyOnce(match.PhaseSerial);
                    }
                    break;
                case MatchPhase.Farming:
                    // The arena the client was assigned for this round.
                    ArenaInstance? own = ArenaWorld.Get(client.Arena);
                    // The arena is looked up every frame; if Get returns null, the predicate is
                    // false and the check fails once TeleportThreshold seconds have passed.
                    ExpectPlace(body, $"farming round {match.Round}", $"its arena {client.Arena}", p => own != null && own.Contains(p, ArenaWorld.Template, 1.0f), TeleportThreshold, "client body (host copy)");
                    break;
                case MatchPhase.DuelCountdown:
                case MatchPhase.DuelActive:
                    // The kill needs a duel verdict, more than 2 s in the fight phase and no
                    // earlier kill. godMode is lifted first because the loop above sets it on
                    // every frame until _mpKilled is true.
                    if (ExpectPlace(body, "duel", "the duel arena", ArenaWorld.IsInPvp, 12f, "client body (host copy)")
                        && match.Phase == MatchPhase.DuelActive && _mpPhaseTime > 2f && !_mpKilled && body != null && body)
                    {
                        _mpKilled = true;
                        Line("the host kills the client's body: the duel and the match end");
                        body.healthComponent.godMode = false;
                        body.healthComponent.Suicide();
                    }
                    break;
            }
        }

        private void UpdateMultiplayerClient()
        {
            switch (_mpStep)
            {
                case MpStep.Title:
                    if (SceneManager.GetActiveScene().name != "title" || _stepTime <= 5f || !RoR2.Console.instance)
                        break;
                    // The attempt count survives the returns from Lobby to Title, so it counts
                    // every connect attempt.
                    _mpConnectTries++;
                    Submit("connect 127.0.0.1:7777");
                    MpNext(MpStep.Lobby);
                    break;
                case MpStep.Lobby:
                    if (RoR2.Run.instance)
                    {
                        Line($"joined the host's run after {_mpConnectTries} connection attempt(s)");
                        MpNext(MpStep.Match);
                        break;
                    }
                    // A failed attempt leaves the client on the title screen. Retry a few times;
                    // the first one can arrive before the host's lobby is fully open.
                    if (SceneManager.GetActiveScene().name == "title" && _stepTime > 20f)
                    {
                        // Each retry waits more than 5 s on the title and more than 20 s in Lobby;
                        // the sixth failed attempt ends the scenario.
                        if (_mpConnectTries >= 6)
                        {
                            Fail("could not connect to the host");
                            ConcludeMultiplayer();
                        }
                        else
                        {
                            MpNext(MpStep.Title);
                        }
                    }
                    break;
                case MpStep.Match:
                    UpdateMultiplayerClientMatch();
                    break;
            }
        }

        private void UpdateMultiplayerClientMatch()
        {
            // On the client, a run that disappears at any point in the match step ends the
            // scenario.
            if (!RoR2.Run.instance)
            {
                ConcludeMultiplayer();
                return;
            }
            _mpWasInRun = true;
            // In the baseline run, or before any match state has arrived, there is nothing to check.
            if (_mpBaseline)
                return;
            if (!ClientMatchState.HasState)
                return;
            TrackPhase(ClientMatchState.PhaseSerial, $"phase {ClientMatchState.Phase}, round {ClientMatchState.Round}");
            // cachedBody can be null, for example between respawns; ExpectPlace then waits its
            // grace time and records "no body".
            CharacterBody? body = LocalUserManager.GetFirstLocalUser()?.cachedBody;
            int round = ClientMatchState.Round;
            switch (ClientMatchState.Phase)
            {
                case MatchPhase.Preparation:
                    // Round 0 also needs the client's one-time ban and roster checks to finish
                    // before ready is sent; later hub rounds need only the place verdict.
                    if (ExpectPlace(body, $"lobby round {round}", "the hub", ArenaWorld.IsInHub, 30f, "own body (client)")
                        && (round != 0 || ClientChecksDone(body)))
                    {
                        // Ready is requested through the client's request channel.
                        ReadyOnce(ClientMatchState.PhaseSerial);
                    }
                    break;
                case MatchPhase.Farming:
                    // Unlike the host's check against the assigned arena, this accepts any farming
                    // arena that contains the body.
                    ExpectPlace(body, $"farming round {round}", "a farming arena", p => ArenaWorld.FindContaining(p) != null, TeleportThreshold, "own body (client)");
                    break;
                case MatchPhase.DuelCountdown:
                case MatchPhase.DuelActive:
                    ExpectPlace(body, "duel", "the duel arena", ArenaWorld.IsInPvp, 12f, "own body (client)");
                    break;
            }
        }

        /// <summary>
        /// A new serial resets the phase clock and logs the phase once. The clock then grows every
        /// frame and feeds both ExpectPlace's grace period and the host's 2 s kill delay.
        /// </summary>
        private void TrackPhase(int serial, string text)
        {
            if (serial != _mpSerialSeen)
            {
                _mpSerialSeen = serial;
                _mpPhaseTime = 0f;
                Line(text);
            }
            _mpPhaseTime += Time.unscaledDeltaTime;
        }

        /// <summary>
        /// Returns true once the key has a verdict and false while still waiting. A right place is
        /// recorded at once, a wrong one only after `within` seconds. With within = 12, a body
        /// outside the duel arena returns false at 5 s and records a failure at 12.1 s.
        /// </summary>
        private bool ExpectPlace(CharacterBody? body, string key, string where, Func<Vector3, bool> inside, float within, string who)
        {
            // Each key is decided only once.
            if (_mpPlaces.ContainsKey(key))
                return true;
            bool result = body != null && body && inside(body.footPosition);
            // Teleports are given a few seconds to land before a body near the wrong place is a
            // real verdict.
            if (!result && _mpPhaseTime < within)
                return false;
            // Keys carry the round number, so the hub and farming checks repeat each round, but
            // each key is decided only once.
            _mpPlaces[key] = result;
            Check(result, $"{key}: {who} {(result ? "is in" : "is NOT in")} {where} {_mpPhaseTime:0.0} s into the phase " +
                          $"(at {(body != null && body ? body.footPosition.ToString() : "no body")})");
            return true;
        }

        /// <summary>
        /// Bans the survivor the client prefers for players, through the host's active preset
        /// file, so the mod's real ban path carries it into the match. No fixed survivor is
        /// assumed: the client's own preference decides it.
        /// </summary>
        private void BanClientSurvivor()
        {
            // The first user that is not the local player is taken as the client.
            NetworkUser? client = NetworkUser.readOnlyInstancesList.FirstOrDefault(u => u && !u.isLocalPlayer);
            string? body = client != null ? RoR2.BodyCatalog.GetBodyName(client.bodyIndexPreference) : null;
            if (string.IsNullOrEmpty(body))
            {
                Line("the client has no survivor preference yet: no survivor banned");
                return;
            }
            // LoadActiveStore also returns the path it read from, so the save writes back to the
            // same file.
            SettingsStore store = HostPresetFile.LoadActiveStore(out string path);
            store.Set(UcaSettings.Characters.BannedForPlayers, body!);
            HostPresetFile.SaveActive(path, store);
            // Kept for CheckClientBanOnHost; it stays null when nothing was banned, and that check
            // is then skipped.
            _mpBannedBody = body;
            Line($"the client chose {body}: banned for players in this match");
        }

        /// <summary>
        /// Run by the host, once: the client's master must play a survivor other than the banned
        /// one, and the ban service must have replaced at least one player.
        /// </summary>
        private void CheckClientBanOnHost(MatchParticipant client)
        {
            // Decided on the first hub frame after the place check; with no ban recorded, no check
            // is made at all.
            if (_mpBanChecked || _mpBannedBody == null)
                return;
            _mpBanChecked = true;
            CharacterMaster? master = client.Master;
            // The master's prefab name is compared with the body name from BodyCatalog. The check
            // needs both a different survivor and at least one replacement counted by the ban
            // service.
            string played = master != null && master && master.bodyPrefab ? master.bodyPrefab.name : "?";
            Check(played != _mpBannedBody && CharacterBanService.PlayersChanged >= 1,
                "the client chose " + _mpBannedBody + " (banned) and plays " + played + " on the host: " + CharacterBanService.LastChange);
        }

        /// <summary>
        /// Run by the client, once per match: its own body against the host's ban, and the
        /// participants menu on this machine with the two players in it.
        /// </summary>
        private bool ClientChecksDone(CharacterBody? me)
        {
            // Both roles use _mpBanChecked, but a process runs only one role, so the flag never
            // serves both.
            if (!_mpBanChecked)
            {
                _mpBanChecked = true;
                List<string> banned = KeyListParser.ParseKeys(ClientSettings.Store.Get(UcaSettings.Characters.BannedForPlayers)).ToList();
                string mine = me != null && me ? me.name : "no body";
                // Unity instance names add a suffix in parentheses after the prefab name, so each
                // ban is matched as a prefix followed by "(". An empty ban list fails the check.
                Check(banned.Count > 0 && !banned.Any(b => mine.StartsWith(b + "(", StringComparison.Ordinal)),
                    $"the host banned {string.Join(", ", banned)} for players; the client's own body is {mine}");
            }
            if (_mpRosterChecked)
                return true;
            // A negative value marks a menu that has not been opened yet; the first call opens it
            // and returns false, so the rows get a frame to fill.
            if (_mpRosterOpenFor < 0f)
            {
                RosterMenu.Open();
                _mpRosterOpenFor = 0f;
                return false;
            }
            _mpRosterOpenFor += Time.unscaledDeltaTime;
            // Filled means exactly two rows and a non-empty detail text.
            bool filled = RosterMenu.RowsShown == 2 && RosterMenu.DetailSummary.Length > 0;
            // The host's list can arrive a few seconds late; it is given up to 8 s.
            if (!filled && _mpRosterOpenFor < 8f)
                return false;
            _mpRosterChecked = true;
            Check(filled, $"client participants menu: {RosterMenu.RowsShown} rows (2 players), selected '{RosterMenu.DetailSummary}' " +
                      $"after {_mpRosterOpenFor:0.0} s (host replies: {ClientRoster.Received})");
            // The menu is closed after the verdict, pass or fail, and true is returned so the
            // ready request can follow.
            RosterMenu.Close();
            return true;
        }

        /// <summary>
        /// Sends at most one ToggleReady per phase serial, however many frames call it.
        /// </summary>
        private void ReadyOnce(int serial)
        {
            if (_mpReadySerial == serial)
                return;
            _mpReadySerial = serial;
            UcaClient.Send(ClientRequestType.ToggleReady, "");
        }

        private void ConcludeMultiplayer()
        {
            // Returns at once after the scenario has reached Done, so the timeout, exception and
            // run-end paths report only once.
            if (_step == Step.Done)
                return;
            if (_mpBaseline)
            {
                Line("baseline run: the mode was not active; the errors below come from the game itself");
                Conclude();
                return;
            }
            // Each expected key without a verdict is a failure, which shows how far an early stop
            // got.
            foreach (string place in ExpectedPlaces)
            {
                if (!_mpPlaces.ContainsKey(place))
                    Fail(place + ": never checked (the match did not get there)");
            }
            // The body-move counters and the duel kill are checked only on the host, where the
            // kill above is carried out.
            if (_mpRole == MultiplayerRole.Host)
            {
                Check(BodyMover.RpcMoves > 0 && BodyMover.Failures == 0,
                    $"client body moves: {BodyMover.RpcMoves} by the client's game (RPC), {BodyMover.Retries} repeated, {BodyMover.Failures} never arrived");
                Check(_mpKilled, "the duel against the client was fought");
            }
            Conclude();
        }
    }
}
