/*
 * Records one built arena's id and world origin, and converts template-local points into world
 * space. Contains tests a world point against a box around the origin, sized by whichever template
 * the caller passes.
 */
using UltimateCombatArena.Core.Arenas;
using UltimateCombatArena.Core.Players;
using UnityEngine;

namespace UltimateCombatArena.Arenas
{
    /// <summary>One built arena: its id, its world origin and the root of its scene objects.</summary>
    sealed class ArenaInstance
    {
        public ArenaInstance(ArenaId id, Vector3 origin, GameObject root)
        {
            Id = id;
            Origin = origin;
            Root = root;
        }

        public ArenaId Id { get; }
        public Vector3 Origin { get; }
        public GameObject Root { get; }

        public Vector3 ToWorld(Vec3 local) => Origin + ArenaBuilder.ToUnity(local);

        /// <summary>
        /// X and Z are checked against the half-sizes plus the margin, and height runs from 3 m
        /// below the floor to 30 m above the wall top; e.g. an 80 m template with margin 1 accepts
        /// |x| and |z| up to 41.
        /// </summary>
        public bool Contains(Vector3 world, ArenaTemplate template, float margin = 1f)
        {
            var offset = world - Origin;
            return Mathf.Abs(offset.x) <= (float)template.SizeX / 2f + margin
                   && Mathf.Abs(offset.z) <= (float)template.SizeZ / 2f + margin
                   && offset.y > -3f
                   && offset.y < (float)template.WallHeight + 30f;
        }
    }
}
