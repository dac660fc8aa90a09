/*
 * Stand-in for the game, holding only what the plug-in calls.
 * Camera rigs: each follows a target or, while one is set, an override camera that supplies the
 * pose. During a run the camera manager gives the local player a rig on its body and a HUD.
 * Nothing is rendered.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using RoR2.CameraModes;
using UnityEngine;

namespace RoR2
{
    /// <summary>The pose of a camera.</summary>
    public struct CameraState
    {
        public Vector3 position;
        public Quaternion rotation;
        public float fov;
    }

    /// <summary>Something that can drive a camera rig instead of its own mode.</summary>
    public interface ICameraStateProvider
    {
        void GetCameraState(CameraRigController cameraRigController, ref CameraState cameraState);

        bool IsUserLookAllowed(CameraRigController cameraRigController);

        bool IsUserControlAllowed(CameraRigController cameraRigController);

        bool IsHudAllowed(CameraRigController cameraRigController);
    }

    /// <summary>A player's camera: its target, its mode and an optional override.</summary>
    public class CameraRigController : MonoBehaviour
    {
        private static readonly List<CameraRigController> instancesList = new List<CameraRigController>();
        private static readonly ReadOnlyCollection<CameraRigController> instancesView = new ReadOnlyCollection<CameraRigController>(instancesList);

        public GameObject nextTarget;
        public Camera sceneCam;

        private ICameraStateProvider overrideCam;

        public static ReadOnlyCollection<CameraRigController> readOnlyInstancesList => instancesView;

        public CameraModeBase cameraMode { get; set; }

        public LocalUser localUserViewer { get; set; }

        public GameObject target { get; set; }

        private void OnEnable()
        {
            instancesList.Add(this);
        }

        private void OnDisable()
        {
            instancesList.Remove(this);
        }

        private void LateUpdate()
        {
            if (nextTarget)
            {
                target = nextTarget;
                nextTarget = null;
            }
            if (overrideCam == null || !sceneCam)
            {
                return;
            }
            CameraState state = new CameraState
            {
                position = sceneCam.transform.position,
                rotation = sceneCam.transform.rotation,
                fov = sceneCam.fieldOfView
            };
            overrideCam.GetCameraState(this, ref state);
            sceneCam.transform.position = state.position;
            sceneCam.transform.rotation = state.rotation;
            sceneCam.fieldOfView = state.fov;
        }

        public bool IsOverrideCam(ICameraStateProvider testOverrideCam)
            => overrideCam == testOverrideCam;

        public void SetOverrideCam(ICameraStateProvider newOverrideCam, float lerpDuration = 1f)
        {
            overrideCam = newOverrideCam;
        }
    }

    /// <summary>
    /// Keeps a camera rig for each local player during a run, with the player's HUD, and points
    /// the rig at the player's body.
    /// </summary>
    public class RunCameraManager : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            LocalUser user = LocalUserManager.GetFirstLocalUser();
            if (user == null)
            {
                return;
            }
            if (!user.cameraRigController)
            {
                GameObject rigObject = new GameObject("CameraRig");
                rigObject.transform.SetParent(transform, false);
                CameraRigController rig = rigObject.AddComponent<CameraRigController>();
                rig.sceneCam = rigObject.AddComponent<Camera>();
                rig.localUserViewer = user;
                user.cameraRigController = rig;
                GameObject hud = new GameObject("HUD");
                hud.transform.SetParent(transform, false);
                GameObject scoreboard = new GameObject("ScoreboardPanel");
                scoreboard.transform.SetParent(hud.transform, false);
                scoreboard.SetActive(false);
                hud.AddComponent<UI.HUD>().scoreboardPanel = scoreboard;
                GameObject level = new GameObject("AmbientLevel");
                level.transform.SetParent(hud.transform, false);
                level.AddComponent<UI.AmbientLevelDisplay>().text = level.AddComponent<TMPro.TextMeshProUGUI>();
            }
            CharacterBody body = user.cachedBody;
            user.cameraRigController.nextTarget = body ? body.gameObject : null;
        }
    }
}

namespace RoR2.CameraModes
{
    /// <summary>How a camera rig places its camera.</summary>
    public abstract class CameraModeBase
    {
        /// <summary>The per-rig data of the mode, if any; none is kept here.</summary>
        public object DebugGetInstanceData(CameraRigController cameraRigController) => null;
    }
}
