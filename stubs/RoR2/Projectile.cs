/*
 * Stand-in for the game, holding only what the plug-in calls.
 * Projectiles: their owner and team, and the components that find and steer toward a target.
 * Projectiles do not fly here.
 */
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2.Projectile
{
    /// <summary>A projectile: who fired it and for which team.</summary>
    public class ProjectileController : NetworkBehaviour
    {
        public GameObject owner;

        public TeamFilter teamFilter => GetComponent<TeamFilter>();

        private void OnEnable()
        {
            InstanceTracker.Add(this);
        }

        private void OnDisable()
        {
            InstanceTracker.Remove(this);
        }
    }

    /// <summary>The team an object belongs to.</summary>
    public class TeamFilter : NetworkBehaviour
    {
        public TeamIndex teamIndex { get; set; } = TeamIndex.None;
    }

    /// <summary>The target a projectile is after.</summary>
    public class ProjectileTargetComponent : MonoBehaviour
    {
    }

    /// <summary>Turns a projectile toward its target; nothing moves here, so it only stops when it has no target component.</summary>
    public class ProjectileSteerTowardTarget : MonoBehaviour
    {
        private ProjectileTargetComponent targetComponent;

        private void Awake()
        {
            targetComponent = GetComponent<ProjectileTargetComponent>();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void FixedUpdate()
        {
            if (!targetComponent)
            {
                enabled = false;
            }
        }
    }

    /// <summary>Finds a target in a sphere around a projectile; nothing is searched here, so it only stops when it has no target component.</summary>
    public class ProjectileSphereTargetFinder : MonoBehaviour
    {
        private ProjectileTargetComponent targetComponent;

        private void Awake()
        {
            targetComponent = GetComponent<ProjectileTargetComponent>();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void FixedUpdate()
        {
            if (!targetComponent)
            {
                enabled = false;
            }
        }
    }
}
