/*
 * Holds a fixed camera pose and, while engaged, makes it the override camera on every local
 * player's camera rig, blocking look, control and HUD. Engage and Release pass their blend value
 * to SetOverrideCam, and GetCameraState reads the public pose fields each frame, so callers can
 * move the shot at any time.
 */
using RoR2;
using UnityEngine;

namespace UltimateCombatArena.Endgame
{
    internal sealed class CeremonyCamera : MonoBehaviour, ICameraStateProvider
    {
        public Vector3 Position;
        public Quaternion Rotation = Quaternion.identity;
        public float Fov = 60f;

        public bool Engaged { get; private set; }

        public void GetCameraState(CameraRigController cameraRigController, ref CameraState cameraState)
        {
            var profile = cameraRigController.localUserViewer?.userProfile;
            float scale = profile != null ? profile.screenShakeScale : 1f;
            // Camera shake at the fixed point is subtracted, scaled by the local user's shake
            // setting, or by 1 when there is no profile.
            cameraState.position = Position - ShakeEmitter.ComputeTotalShakeAtPoint(Position) * scale;
            cameraState.rotation = Rotation;
            cameraState.fov = Fov;
        }

        public bool IsUserLookAllowed(CameraRigController cameraRigController) => false;
        public bool IsUserControlAllowed(CameraRigController cameraRigController) => false;
        public bool IsHudAllowed(CameraRigController cameraRigController) => false;

        public void Engage(float blend)
        {
            foreach (var c in CameraRigController.readOnlyInstancesList)
            {
                if (!c || c.localUserViewer == null)
                    continue;
                // Rigs already using this camera are skipped, so repeated Engage calls don't call
                // SetOverrideCam again.
                if (!c.IsOverrideCam(this))
                    c.SetOverrideCam(this, blend);
            }
            Engaged = true;
        }

        public void Release(float blend)
        {
            foreach (var c in CameraRigController.readOnlyInstancesList)
            {
                // Unlike Engage, rigs without a local viewer are checked here too.
                if (!c)
                    continue;
                if (c.IsOverrideCam(this))
                    c.SetOverrideCam(null, blend);
            }
            Engaged = false;
        }
    }
}
