/*
 * Stand-in for the game, holding only what the plug-in calls.
 * The life of a game: the application (its load signal), the lobby, the run with its stopwatch
 * and game over, the stage, and the players (network users, their masters, local users).
 * A run is started from the lobby by copying the chosen game mode prefab; it loads the first scene
 * of its starting group, gives every network user a master, opens a stage and spawns the players'
 * bodies there. When a hosted run ends, the lobby comes back.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using RoR2.ExpansionManagement;
using RoR2.Navigation;
using RoR2.Networking;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace RoR2
{
    /// <summary>
    /// The game application. Whoever starts the game adds it to an object once the plug-ins are
    /// loaded (adding it also adds the console and registers the server's network message
    /// handlers, both found by the reflection scan), registers the content with the catalogs and
    /// then raises <see cref="onLoad"/>. Prefabs handed to the catalogs sit under an inactive
    /// holder object, so they stay asleep while their copies wake.
    /// </summary>
    public class RoR2Application : MonoBehaviour
    {
        public static bool isModded;
        public static Action onLoad;

        public static RoR2Application instance { get; private set; }

        public static string steamBuildId => "0";

        public static string GetBuildId() => "1.5.1-stand-in";

        private void Awake()
        {
            instance = this;
            DontDestroyOnLoad(gameObject);
            gameObject.AddComponent<Console>();
            gameObject.AddComponent<GlobalEventManager>();
            NetworkMessageHandlerAttribute.RegisterServerHandlers();
        }

        private void OnDestroy()
        {
            if (instance == this)
            {
                instance = null;
            }
        }
    }

    /// <summary>The list of network mods a client must share with the host.</summary>
    public class NetworkModCompatibilityHelper
    {
        private static string[] modList = Array.Empty<string>();

        public static IEnumerable<string> networkModList
        {
            get { return modList; }
            set { modList = value == null ? Array.Empty<string>() : new List<string>(value).ToArray(); }
        }

        public static string networkModHash
        {
            get
            {
                string[] sorted = (string[])modList.Clone();
                Array.Sort(sorted, StringComparer.Ordinal);
                using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
                {
                    byte[] hash = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(string.Join("\n", sorted)));
                    return BitConverter.ToString(hash).Replace("-", string.Empty).ToLowerInvariant();
                }
            }
        }
    }

    /// <summary>The lobby before a run.</summary>
    public class PreGameController : NetworkBehaviour
    {
        public static PreGameController instance { get; private set; }

        public GameModeIndex gameModeIndex { get; set; } = GameModeIndex.Invalid;

        /// <summary>Loads the lobby scene and opens a lobby on a new object.</summary>
        internal static PreGameController Open()
        {
            SceneManager.LoadScene("lobby");
            GameObject lobby = new GameObject("PreGameController");
            lobby.AddComponent<NetworkIdentity>();
            return lobby.AddComponent<PreGameController>();
        }

        private void Awake()
        {
            instance = this;
            gameModeIndex = GameCommands.chosenGameMode != GameModeIndex.Invalid
                ? GameCommands.chosenGameMode
                : GameModeCatalog.FindGameModeIndex("ClassicRun");
        }

        private void OnDestroy()
        {
            if (instance == this)
            {
                instance = null;
            }
        }

        /// <summary>Starts a run of the lobby's game mode and closes the lobby.</summary>
        private void StartRun()
        {
            Run prefab = GameModeCatalog.GetGameModePrefabComponent(gameModeIndex);
            if (!prefab)
            {
                Debug.LogError("The lobby's game mode " + (int)gameModeIndex + " is not in the catalog.");
                return;
            }
            GameObject runObject = Instantiate(prefab.gameObject, Vector3.zero, Quaternion.identity);
            runObject.GetComponent<Run>().gameModeIndex = gameModeIndex;
            if (NetworkServer.active)
            {
                NetworkServer.Spawn(runObject);
            }
            Destroy(gameObject);
        }
    }

    /// <summary>A run: its stopwatch, its players and whether it is over.</summary>
    public class Run : NetworkBehaviour
    {
        public string nameToken;
        public SceneCollection startingSceneGroup;
        public bool userPickable = true;

        private float stopwatch;
        private bool stopwatchPaused;
        private GameObject world;
        private List<GameObject> playerMasters = new List<GameObject>();

        public static Run instance { get; private set; }

        public GameModeIndex gameModeIndex { get; internal set; } = GameModeIndex.Invalid;

        public bool isGameOverServer { get; private set; }

        public bool isRunStopwatchPaused => stopwatchPaused;

        public int ambientLevelFloor => 1;

        public float difficultyCoefficient => 1f;

        private void Awake()
        {
            playerMasters = new List<GameObject>();
        }

        private void OnEnable()
        {
            instance = this;
        }

        private void OnDisable()
        {
            if (instance == this)
            {
                instance = null;
            }
        }

        private void Start()
        {
            // The run begins on the first scene of its starting group.
            if (startingSceneGroup && startingSceneGroup.sceneEntries.Length > 0)
            {
                SceneManager.LoadScene(startingSceneGroup.sceneEntries[0].sceneDef.name);
            }
            world = new GameObject("RunWorld");
            world.AddComponent<TeamManager>();
            world.AddComponent<RunCameraManager>();
            foreach (NetworkUser user in NetworkUser.readOnlyInstancesList)
            {
                GameObject masterObject = new GameObject("PlayerMaster");
                masterObject.AddComponent<NetworkIdentity>();
                CharacterMaster master = masterObject.AddComponent<CharacterMaster>();
                masterObject.AddComponent<Inventory>();
                masterObject.AddComponent<PlayerCharacterMasterController>().networkUser = user;
                // A user who picked no survivor plays the first one.
                master.bodyPrefab = user.bodyIndexPreference != BodyIndex.None
                    ? BodyCatalog.GetBodyPrefab(user.bodyIndexPreference)
                    : SurvivorCatalog.orderedSurvivorDefs.First().bodyPrefab;
                master.teamIndex = TeamIndex.Player;
                master.destroyOnBodyDeath = false;
                master.preventGameOver = false;
                NetworkServer.Spawn(masterObject);
                playerMasters.Add(masterObject);
            }
            GameObject stage = new GameObject("Stage");
            stage.transform.SetParent(world.transform, false);
            stage.AddComponent<SceneInfo>();
            stage.AddComponent<SceneDirector>();
            stage.AddComponent<CombatDirector>();
            stage.AddComponent<Stage>();
        }

        private void FixedUpdate()
        {
            if (!stopwatchPaused && !isGameOverServer)
            {
                stopwatch += Time.fixedDeltaTime;
            }
        }

        private void OnDestroy()
        {
            foreach (GameObject master in playerMasters)
            {
                if (master)
                {
                    Destroy(master);
                }
            }
            if (world)
            {
                Destroy(world);
            }
            if (GameOverController.instance)
            {
                Destroy(GameOverController.instance.gameObject);
            }
            // While hosting, the lobby comes back.
            if (NetworkServer.active && !Engine.QuitRequested)
            {
                PreGameController.Open();
            }
        }

        public float GetRunStopwatch() => stopwatch;

        public void SetRunStopwatch(float t)
        {
            stopwatch = t;
        }

        public void SetForcePauseRunStopwatch(bool isPaused)
        {
            stopwatchPaused = isPaused;
        }

        public bool IsExpansionEnabled(ExpansionDef expansionDef) => true;

        /// <summary>Ends the run with the given ending; the run stays until it is closed.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BeginGameOver(GameEndingDef gameEndingDef)
        {
            if (isGameOverServer)
            {
                return;
            }
            isGameOverServer = true;
            Debug.Log("Game over: " + (gameEndingDef ? gameEndingDef.name : "no ending"));
            new GameObject("GameOverController").AddComponent<GameOverController>();
        }
    }

    /// <summary>Shows the end of a run.</summary>
    public class GameOverController : NetworkBehaviour
    {
        public static GameOverController instance { get; private set; }

        private void Awake()
        {
            instance = this;
        }

        private void OnDestroy()
        {
            if (instance == this)
            {
                instance = null;
            }
        }
    }

    /// <summary>The current stage of a run; it spawns the players when it begins.</summary>
    public class Stage : NetworkBehaviour
    {
        public static Stage instance { get; private set; }

        public static event Action<Stage> onServerStageBegin;

        public static event Action<Stage> onStageStartGlobal;

        private void Awake()
        {
            instance = this;
        }

        private void OnDestroy()
        {
            if (instance == this)
            {
                instance = null;
            }
        }

        private void Start()
        {
            foreach (PlayerCharacterMasterController player in PlayerCharacterMasterController.instances)
            {
                if (player.master)
                {
                    RespawnCharacter(player.master);
                }
            }
            onStageStartGlobal?.Invoke(this);
            if (NetworkServer.active)
            {
                onServerStageBegin?.Invoke(this);
            }
        }

        /// <summary>Spawns the master's body at the stage's origin.</summary>
        public void RespawnCharacter(CharacterMaster characterMaster)
        {
            if (characterMaster)
            {
                characterMaster.Respawn(transform.position, Quaternion.identity);
            }
        }
    }

    /// <summary>The navigation graphs of the current scene.</summary>
    public class SceneInfo : MonoBehaviour
    {
        public static SceneInfo instance { get; private set; }

        public NodeGraph groundNodes { get; private set; }

        public NodeGraph airNodes { get; private set; }

        private void Awake()
        {
            instance = this;
        }

        private void OnDestroy()
        {
            if (instance == this)
            {
                instance = null;
            }
        }
    }

    /// <summary>Identity of a network user.</summary>
    public struct NetworkUserId
    {
        internal ulong value;
    }

    /// <summary>A player connected to the game. Whoever starts the game adds it to an object and names it.</summary>
    public class NetworkUser : NetworkBehaviour
    {
        private static readonly List<NetworkUser> instancesList = new List<NetworkUser>();
        private static readonly ReadOnlyCollection<NetworkUser> instancesView = new ReadOnlyCollection<NetworkUser>(instancesList);
        private static readonly List<NetworkUser> localPlayers = new List<NetworkUser>();
        private static readonly ReadOnlyCollection<NetworkUser> localPlayersView = new ReadOnlyCollection<NetworkUser>(localPlayers);
        private static ulong lastId;

        public NetworkUserId id;

        public static ReadOnlyCollection<NetworkUser> readOnlyInstancesList => instancesView;

        public static ReadOnlyCollection<NetworkUser> readOnlyLocalPlayersList => localPlayersView;

        /// <summary>Name shown for the player (the starter's part to set).</summary>
        public string userName { get; set; } = "Player";

        public BodyIndex bodyIndexPreference { get; set; } = BodyIndex.None;

        private void Awake()
        {
            id = new NetworkUserId { value = ++lastId };
        }

        private void OnEnable()
        {
            instancesList.Add(this);
        }

        private void OnDisable()
        {
            instancesList.Remove(this);
            localPlayers.Remove(this);
        }

        /// <summary>A player's network user on the server, linked to the player's client connection.</summary>
        internal static NetworkUser Create(NetworkConnection connectionToClient)
        {
            GameObject userObject = new GameObject("NetworkUser");
            DontDestroyOnLoad(userObject);
            userObject.AddComponent<NetworkIdentity>();
            NetworkUser user = userObject.AddComponent<NetworkUser>();
            NetworkServer.AddPlayerForConnection(connectionToClient, userObject, 0);
            return user;
        }

        public void CallCmdSetBodyPreference(BodyIndex newBodyIndexPreference)
        {
            bodyIndexPreference = newBodyIndexPreference;
        }

        internal void MarkLocal()
        {
            if (!localPlayers.Contains(this))
            {
                localPlayers.Add(this);
            }
        }
    }

    /// <summary>Ties a player's master to the network user playing it.</summary>
    public class PlayerCharacterMasterController : NetworkBehaviour
    {
        private static readonly List<PlayerCharacterMasterController> instancesList = new List<PlayerCharacterMasterController>();
        private static readonly ReadOnlyCollection<PlayerCharacterMasterController> instancesView = new ReadOnlyCollection<PlayerCharacterMasterController>(instancesList);

        public static ReadOnlyCollection<PlayerCharacterMasterController> instances => instancesView;

        public NetworkUser networkUser { get; set; }

        public CharacterMaster master => GetComponent<CharacterMaster>();

        public bool isConnected => networkUser;

        private void OnEnable()
        {
            instancesList.Add(this);
        }

        private void OnDisable()
        {
            instancesList.Remove(this);
        }

        public string GetDisplayName() => networkUser ? networkUser.userName : string.Empty;
    }

    /// <summary>Settings of a local player's profile.</summary>
    public class UserProfile
    {
        public float screenShakeScale = 1f;
    }

    /// <summary>A player sitting at this machine.</summary>
    public class LocalUser
    {
        public CameraRigController cameraRigController;
        public UserProfile userProfile = new UserProfile();

        public NetworkUser currentNetworkUser { get; internal set; }

        public MPEventSystem eventSystem { get; internal set; }

        public CharacterMaster cachedMaster
        {
            get
            {
                foreach (PlayerCharacterMasterController player in PlayerCharacterMasterController.instances)
                {
                    if (player.networkUser && player.networkUser == currentNetworkUser)
                    {
                        return player.master;
                    }
                }
                return null;
            }
        }

        public CharacterBody cachedBody
        {
            get
            {
                CharacterMaster master = cachedMaster;
                return master ? master.GetBody() : null;
            }
        }
    }

    /// <summary>The players sitting at this machine.</summary>
    public static class LocalUserManager
    {
        private static readonly List<LocalUser> localUsers = new List<LocalUser>();

        /// <summary>Seats a network user at this machine, with the player's own event system.</summary>
        public static LocalUser AddUser(NetworkUser networkUser)
        {
            GameObject events = new GameObject("MPEventSystem");
            UnityEngine.Object.DontDestroyOnLoad(events);
            LocalUser user = new LocalUser
            {
                currentNetworkUser = networkUser,
                eventSystem = events.AddComponent<MPEventSystem>(),
            };
            networkUser.MarkLocal();
            localUsers.Add(user);
            return user;
        }

        public static LocalUser GetFirstLocalUser() => localUsers.Count > 0 ? localUsers[0] : null;
    }
}
