/*
 * Gives the ceremony stage's fixed coordinates and places bodies on it. DungeonSpot pairs a
 * position with a yaw. DungeonLayout turns a platform slot, a podium place or the cage into a
 * spot, and can test whether a point lies inside the stage. Yaw everywhere is measured in degrees
 * clockwise from +Z, which Facing computes from one point toward another.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UltimateCombatArena.Core.Arenas;
using UltimateCombatArena.Core.Players;

namespace UltimateCombatArena.Core.Endgame.Ceremony
{
    /// <summary>
    /// One resting place: where a body stands for the ceremony, in the
    /// stage's local coordinates.
    /// </summary>
    public readonly struct DungeonSpot
    {
        public DungeonSpot(Vec3 position, double yaw) { Position = position; Yaw = yaw; }
        public Vec3 Position { get; }
        /// <summary>Degrees from forward (+Z), the World's facing token.</summary>
        public double Yaw { get; }

        public override string ToString()
        {
            // The yaw is printed rounded to whole degrees.
            return string.Format("{0} yaw {1:0}", Position, Yaw);
        }
    }

    /// <summary>
    /// The Gladiators' Vault's stage, as numbers: the hall,
    /// the altar, the throne's dais, the podia, the cage and the corridor.
    /// </summary>
    public static class DungeonLayout
    {
        /// <summary>Arch-spring radius.</summary>
        public const double HallRadius = 30;
        /// <summary>Crown height.</summary>
        public const double CeilingHeight = 22;
        public const double AltarHeight = 1.6;
        /// <summary>The dais' front edge.</summary>
        public const double DaisFrontZ = 15.5;
        /// <summary>Its back wall.</summary>
        public const double DaisBackZ = 27;
        /// <summary>Half its width.</summary>
        public const double DaisHalfWidth = 9;
        /// <summary>Its height.</summary>
        public const double DaisHeight = 3;
        /// <summary>Its risers.</summary>
        public const int DaisSteps = 3;
        public const double CorridorLength = 28;
        public const double CorridorHalfWidth = 4;
        public const double CageRadius = 1.9;
        public const double CageHeight = 4.2;
        /// <summary>How far a hanging body sits above the floor.</summary>
        public const double CageLift = 0.8;
        public const double BalconyHeight = 6.5;
        public const double BalconyDepth = 4;

        public static readonly Vec3 Altar = new Vec3(0, 0, 3);
        public static readonly Vec3 Throne = new Vec3(0, 3.0, 23.5);
        /// <summary>Northern sign of the hall.</summary>
        public static readonly Vec3 NorthDoor = new Vec3(0, 0, 30);
        /// <summary>Southern sign of the hall: the sealed gate.</summary>
        public static readonly Vec3 Gate = new Vec3(0, 0, -30);
        /// <summary>The second place's podium.</summary>
        public static readonly Vec3 SecondPodium = new Vec3(-6.5, 2, 13);
        /// <summary>The third place's podium.</summary>
        public static readonly Vec3 ThirdPodium = new Vec3(6.5, 1.2, 13);
        /// <summary>The first place, in front of the throne.</summary>
        public static readonly Vec3 FirstPlace = new Vec3(0, 3.0, 20.5);
        public static readonly Vec3 Cage = new Vec3(-17, 0, 10);

        /// <summary>The platform arc's radius around the altar, growing with
        /// the field between 9 and 15 m.</summary>
        public static double PlatformRadius(int count)
        {
            // For example, 5 entrants give 7.5 + 2.75 = 10.25. A single entrant gets the 9 m
            // minimum, and 14 or more entrants get the 15 m maximum.
            return Math.Max(9, Math.Min(15, 7.5 + 0.55 * Math.Max(1, count)));
        }

        /// <summary>Where platform slot <paramref name="index"/> of
        /// <paramref name="count"/> stands: spread on an arc south of the
        /// altar, facing it.</summary>
        public static DungeonSpot Platform(int index, int count)
        {
            if (count <= 0 || index < 0 || index >= count)
                throw new ArgumentOutOfRangeException("index", string.Format("Platform {0} of {1}.", index, count));
            double radius = PlatformRadius(count);
            // The arc widens by 14° per extra slot and stops growing at 150°, which happens from 9
            // slots on.
            double arc = count == 1 ? 0 : Math.Min(150, 40 + 14 * (count - 1));
            // For example, with 5 slots the arc is 96°, so slot 0 sits at −48°, slot 2 at 0° and
            // slot 4 at +48°. Slot 2 stands at (0, 0, 3 − 10.25) and faces the altar with yaw 0.
            double angle = (count == 1 ? 0 : -arc / 2 + arc * index / (count - 1)) * Math.PI / 180;
            Vec3 position = new Vec3(Altar.X + radius * Math.Sin(angle), 0, Altar.Z - radius * Math.Cos(angle));
            return new DungeonSpot(position, Facing(position, Altar));
        }

        /// <summary>Where podium place i stands: 1..3 on their podia, 4+ in
        /// rows alternating left and right.</summary>
        public static DungeonSpot PodiumSpot(int place)
        {
            if (place < 1) throw new ArgumentOutOfRangeException("place");
            switch (place)
            {
                // All podium places face yaw 180, toward −Z.
                case 1: return new DungeonSpot(FirstPlace, 180);
                case 2: return new DungeonSpot(SecondPodium, 180);
                case 3: return new DungeonSpot(ThirdPodium, 180);
                default:
                    // Places from fourth on alternate between the left (−X) and the right (+X)
                    // side, and each new pair steps outward and forward. For example, place 4
                    // stands at x −11.5, z 12; place 5 at x 11.5; place 6 at x −14.1, z 11.1.
                    int rank = (place - 4) % 2, column = (place - 4) / 2;   // fourth on the hall's left
                    return new DungeonSpot(new Vec3(
                        (rank == 0 ? -1 : 1) * (11.5 + 2.6 * column),
                        0.4,
                        12 - 0.9 * column), 180);
            }
        }

        /// <summary>Where the bot stands in the cage.</summary>
        public static DungeonSpot CageSpot(bool hanging)
        {
            // A hanging body stands higher than one on the cage floor. From the cage, the point
            // (0, 0, 13) gives a yaw of about 80°.
            return new DungeonSpot(new Vec3(Cage.X, hanging ? 1.05 : 0.25, Cage.Z),
                Facing(Cage, new Vec3(0, 0, 13)));
        }

        /// <summary>The line order: real players, each once, by id.</summary>
        public static IReadOnlyList<ParticipantId> PlatformOrder(IEnumerable<ParticipantId> realPlayers)
        {
            // Duplicates are removed before sorting by id, so each player gets exactly one slot.
            return realPlayers.Distinct().OrderBy(p => p.Value).ToList();
        }

        /// <summary>Whether a local point is inside the dungeon: the hall
        /// within 34 m of its centre, and the corridor to -60.</summary>
        public static bool Contains(Vec3 local)
        {
            // First the height band from −6 to 34 is checked. Then the hall is tested as a circle
            // of radius 34 in the X–Z plane, and the corridor as the strip |x| ≤ 6 with z between
            // −60 and −28.
            if (local.Y < -6 || local.Y > 34) return false;
            if (Math.Sqrt(local.X * local.X + local.Z * local.Z) <= 34) return true;
            return Math.Abs(local.X) <= 6 && local.Z <= -28 && local.Z >= -60;
        }

        public static double Facing(Vec3 from, Vec3 to)
        {
            // degrees from forward (+Z) clockwise
            double deg = Math.Atan2(to.X - from.X, to.Z - from.Z) * 180.0 / Math.PI;
            // Atan2 returns −180..180, and this shifts the result into 0..360. For example, facing
            // straight toward −X gives 270.
            return deg < 0 ? deg + 360 : deg;
        }
    }
}
