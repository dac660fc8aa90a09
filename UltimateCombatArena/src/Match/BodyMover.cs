/*
 * Teleports character bodies and keeps each move pending until it is confirmed. Move teleports at
 * once and records the target. Tick, which must be called regularly, checks each pending body once
 * 1.5 s have passed since its last move and moves it again, up to four moves in all, before
 * logging a warning. Bodies this process has authority over are teleported directly; others are
 * moved by an RPC to their owner. A second Move for the same body replaces its pending entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;
using UltimateCombatArena.Diagnostics;

namespace UltimateCombatArena.Match
{
    /// <summary>
    /// Moves a body and checks a little later that it arrived, moving it again a few times if
    /// it did not. Bodies without local authority are moved through an RPC to their owner.
    /// </summary>
    internal static class BodyMover
    {
        private sealed class PendingMove
        {
            public PendingMove(Vector3 position, Quaternion rotation, Func<Vector3, bool> arrived, string target)
            {
                Position = position;
                Rotation = rotation;
                Arrived = arrived;
                Target = target;
            }

            public Vector3 Position { get; }
            public Quaternion Rotation { get; }
            /// <summary>True when a foot position counts as arrived.</summary>
            public Func<Vector3, bool> Arrived { get; }
            public string Target { get; }
            public float MovedAt { get; set; }
            public int Tries { get; set; }
            /// <summary>
            /// Set only for bodies without local authority, the first time a Tick sees them inside
            /// the target. After that the move counts as done even if the body has left again.
            /// </summary>
            public bool SeenInside { get; set; }
        }

        private const float CheckAfterSeconds = 1.5f;
        private const int MaxTries = 4;

        private static readonly Dictionary<CharacterBody, PendingMove> Pending = new Dictionary<CharacterBody, PendingMove>();

        public static int Retries { get; private set; }

        public static int Failures { get; private set; }

        public static int RpcMoves { get; private set; }

        public static void Move(CharacterBody body, Vector3 position, Quaternion rotation, Func<Vector3, bool> arrived, string target)
        {
            // The second test catches destroyed Unity objects that are not C# null.
            if (body == null || !body)
            {
                return;
            }
            Teleport(body, position, rotation);
            // Tries starts at 1 because this teleport is the first of the MaxTries moves.
            Pending[body] = new PendingMove(position, rotation, arrived, target) { MovedAt = Time.time, Tries = 1 };
        }

        public static void Tick()
        {
            if (Pending.Count == 0)
            {
                return;
            }
            // Iterates over a copy because entries are removed inside the loop.
            foreach (KeyValuePair<CharacterBody, PendingMove> pair in Pending.ToList())
            {
                CharacterBody body = pair.Key;
                PendingMove move = pair.Value;
                // A dead or destroyed body is dropped without counting as a failure.
                if (!body || !body.healthComponent || !body.healthComponent.alive)
                {
                    Pending.Remove(body); // Dead or gone.
                    continue;
                }
                if (!Util.HasEffectiveAuthority(body.gameObject) && !move.SeenInside && move.Arrived(body.footPosition))
                {
                    move.SeenInside = true;
                }
                if (Time.time - move.MovedAt < CheckAfterSeconds)
                {
                    continue;
                }
                if (move.SeenInside || move.Arrived(body.footPosition))
                {
                    Pending.Remove(body);
                    continue;
                }
                // With MaxTries at 4 and checks 1.5 s apart, moves happen at about 0, 1.5, 3 and
                // 4.5 s, and the failure is logged at about 6 s. Exact times depend on when Tick
                // runs.
                if (move.Tries >= MaxTries)
                {
                    Failures++;
                    Log.Warning(Util.GetBestBodyName(body.gameObject) + " did not arrive at " + move.Target +
                                " after " + MaxTries + " moves (at " + body.footPosition + ").");
                    Pending.Remove(body);
                    continue;
                }
                move.Tries++;
                move.MovedAt = Time.time;
                Retries++;
                bool inVehicle = body.currentVehicle != null;
                Log.Info(Util.GetBestBodyName(body.gameObject) + " is not at " + move.Target + " " + CheckAfterSeconds +
                         " s after the move (at " + body.footPosition + (inVehicle ? ", still in a vehicle" : string.Empty) +
                         "); moving again, try " + move.Tries + ".");
                // If the body is in a vehicle and this process lacks authority over it, this try
                // only ejects it. The next check, 1.5 s later, teleports it if it is still not
                // there.
                if (inVehicle && !Util.HasEffectiveAuthority(body.gameObject))
                {
                    body.currentVehicle.EjectPassenger();
                }
                else
                {
                    Teleport(body, move.Position, move.Rotation);
                }
            }
        }

        public static void Clear() => Pending.Clear();

        private static void Teleport(CharacterBody body, Vector3 position, Quaternion rotation)
        {
            var args = new TeleportHelper.TeleportBodyArgs
            {
                body = body,
                targetPosition = position,
                targetRotation = rotation,
                forceOutOfVehicle = true,
                teleportMinions = true
            };
            // A thrown teleport is logged and swallowed. The pending entry stays, so the next
            // check moves the body again.
            try
            {
                if (Util.HasEffectiveAuthority(body.gameObject))
                {
                    TeleportHelper.TeleportBody(args);
                }
                else
                {
                    body.CallRpcTeleportWithLocalAuthority(args);
                    RpcMoves++;
                }
            }
            catch (Exception ex)
            {
                Log.Warning("Teleport of " + Util.GetBestBodyName(body.gameObject) + " failed (" + ex.Message + "); it is repeated.");
            }
        }
    }
}
