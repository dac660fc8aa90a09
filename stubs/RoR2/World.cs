/*
 * Stand-in for the game, holding only what the plug-in calls.
 * Smaller pieces of the world: pickups on the ground, layers, helpers that name and find
 * objects, the pause screen, the intro, music overrides, screen shake and effects. What is
 * drawn or heard is not rebuilt; these answer plainly from their state.
 */
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    /// <summary>A pickup lying in the world.</summary>
    public class GenericPickupController : NetworkBehaviour
    {
        internal UniquePickup pickup;

        /// <summary>What pickup to create and where.</summary>
        public struct CreatePickupInfo
        {
            public UniquePickup pickup;
            public Vector3 position;
            public Quaternion rotation;
        }
    }

    /// <summary>A pickup flying out before it lands; here it lands at once.</summary>
    public class PickupDropletController : NetworkBehaviour
    {
        public static void CreatePickupDroplet(GenericPickupController.CreatePickupInfo pickupInfo, Vector3 position, Vector3 velocity)
        {
            GameObject pickupObject = new GameObject("GenericPickup");
            pickupObject.transform.position = position;
            pickupObject.transform.rotation = pickupInfo.rotation;
            pickupObject.AddComponent<GenericPickupController>().pickup = pickupInfo.pickup;
        }
    }

    /// <summary>The physics layers the game uses.</summary>
    public struct LayerIndex
    {
        public static LayerIndex world = new LayerIndex { intVal = 8 };
        public static LayerIndex collideWithCharacterHullOnly = new LayerIndex { intVal = 9 };
        public static LayerIndex postProcess = new LayerIndex { intVal = 10 };

        public int intVal;

        public LayerMask mask => 1 << intVal;

        /// <summary>Masks made of several layers.</summary>
        public static class CommonMasks
        {
            public static readonly LayerMask bullet = world.mask;
        }
    }

    /// <summary>A zone of the map that acts on characters entering it; nothing enters here.</summary>
    public class MapZone : MonoBehaviour
    {
    }

    /// <summary>Helpers that find and name objects.</summary>
    public static class Util
    {
        public static GameObject FindNetworkObject(NetworkInstanceId networkInstanceId)
            => ClientScene.FindLocalObject(networkInstanceId);

        public static string GetBestBodyName(GameObject bodyObject)
        {
            if (!bodyObject)
            {
                return "???";
            }
            CharacterBody body = bodyObject.GetComponent<CharacterBody>();
            if (!body)
            {
                return bodyObject.name;
            }
            PlayerCharacterMasterController player = body.master ? body.master.playerCharacterMasterController : null;
            return player ? player.GetDisplayName() : body.GetDisplayName();
        }

        public static string GetBestMasterName(CharacterMaster characterMaster)
        {
            if (!characterMaster)
            {
                return "???";
            }
            if (characterMaster.playerCharacterMasterController)
            {
                return characterMaster.playerCharacterMasterController.GetDisplayName();
            }
            CharacterBody body = characterMaster.GetBody();
            return body ? body.GetDisplayName() : characterMaster.name;
        }

        public static bool HasEffectiveAuthority(GameObject gameObject)
        {
            if (!gameObject)
            {
                return false;
            }
            NetworkIdentity identity = gameObject.GetComponent<NetworkIdentity>();
            return NetworkServer.active || (identity && identity.isLocalPlayer);
        }

        /// <summary>Plays nothing; answers the id of no sound.</summary>
        public static uint PlaySound(string soundString, GameObject gameObject) => 0u;
    }

    /// <summary>The pause screen, which is never open here.</summary>
    public class PauseManager
    {
        public static bool PauseScreenIsOpen() => false;

        public static void ClosePauseScreen(bool animate)
        {
        }
    }

    /// <summary>The intro cutscene.</summary>
    public class IntroCutsceneController : MonoBehaviour
    {
        public static bool shouldSkip { get; set; }
    }

    /// <summary>Screen shake sources; none shake here.</summary>
    public class ShakeEmitter : MonoBehaviour
    {
        public static Vector3 ComputeTotalShakeAtPoint(Vector3 position) => Vector3.zero;
    }

    /// <summary>Asks for a music track while it exists.</summary>
    public class MusicTrackOverride : MonoBehaviour
    {
        public int priority;
        public MusicTrackDef track;
    }

    /// <summary>A fixed-length row of bits.</summary>
    public class SerializableBitArray
    {
        private readonly bool[] bits;

        public SerializableBitArray(int length)
        {
            bits = new bool[length];
        }

        public bool this[int index]
        {
            get { return bits[index]; }
            set { bits[index] = value; }
        }
    }

    /// <summary>Fades an effect's material; nothing is drawn here, so only its state is kept.</summary>
    public class AnimateShaderAlpha : MonoBehaviour
    {
        public Object decal;

        private Renderer targetRenderer;
        private bool initialised;

        private void Awake()
        {
            targetRenderer = GetComponent<Renderer>();
            initialised = true;
        }

        /// <summary>Starts the fade again.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Reset()
        {
            if (initialised && targetRenderer)
            {
                targetRenderer.enabled = true;
            }
        }
    }
}
