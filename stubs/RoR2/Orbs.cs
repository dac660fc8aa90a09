/*
 * Stand-in for the game, holding only what the plug-in calls.
 * Orbs: things that travel to a target and act on arrival. None travel here.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2.Orbs
{
    /// <summary>Something travelling to a target.</summary>
    public class Orb
    {
    }

    /// <summary>Gold travelling to a master.</summary>
    public class GoldOrb : Orb
    {
        public uint goldAmount;
    }

    /// <summary>Runs the orbs; the stand-in sends none on their way.</summary>
    public class OrbManager : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddOrb(Orb orb)
        {
        }
    }
}
