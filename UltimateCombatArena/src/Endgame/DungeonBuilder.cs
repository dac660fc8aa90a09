/*
 * Builds the whole ceremony hall under one root transform from boxes, turned meshes, decals,
 * lights and particle systems made through PropKit and MeshKit. Build adds a DungeonScene
 * component to the root, and each Build step adds its geometry and stores every part that is later
 * animated or lit in that component's fields and lists. Positions come from DungeonLayout plus
 * fixed offsets, mostly given as a bearing and radius around the hall's centre through Polar.
 * Nearly every light, decal and flame starts at zero intensity, zero alpha or with emission off,
 * so the scene is complete but dark when Build returns. The CeremonyOutcome decides how many
 * podium pillars and player platforms exist, whether the cage is built and which platforms get a
 * silhouette.
 */
using System.Collections.Generic;
using System.Linq;
using HG;
using RoR2;
using RoR2.Navigation;
using UltimateCombatArena.Core.Arenas;
using UltimateCombatArena.Core.Endgame;
using UltimateCombatArena.Core.Endgame.Ceremony;
using UltimateCombatArena.Core.Endgame.Ranking;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using static UltimateCombatArena.Endgame.DungeonMaterials;

namespace UltimateCombatArena.Endgame;

/// <summary>
/// Holds no state of its own beyond a constant: every method works only on the transforms, scene
/// and options passed in.
/// </summary>
internal static class DungeonBuilder
{
    /// <summary>
    /// Runs every builder in a fixed order and returns the component that records the parts. The
    /// order fixes list order in the scene: wall torches enter Torches before corridor torches, and
    /// first place enters PodiumRunes and PodiumLights before second and third. Only the floor and
    /// wall materials depend on the variant.
    /// </summary>
    public static DungeonScene Build(Transform root, CeremonyOutcome outcome, DungeonOptions options)
    {
        // The component sits on the root itself, so every part built below is a descendant of the
        // object that holds their references.
        var scene = root.gameObject.AddComponent<DungeonScene>();
        var floor = DungeonMaterials.FloorFor(options.Variant);
        var wall = DungeonMaterials.WallFor(options.Variant);
        var column = DungeonMaterials.Column;
        var dark = DungeonMaterials.Dark;
        var carved = DungeonMaterials.Carved;
        var gold = DungeonMaterials.Gold;
        var iron = DungeonMaterials.Iron;
        bool sanctum = options.Variant == DungeonVariant.Sanctum;
        // One flame colour serves every torch and brazier, blue-white in the sanctum and orange
        // otherwise, and also tints their lights and halos.
        Color fire = sanctum ? new Color(0.45f, 0.55f, 1f) : new Color(1f, 0.55f, 0.2f);

        // Walls, floor and vault go under this group; every other part hangs directly under root.
        var hall = Group(root, "Hall", Vector3.zero);
        BuildFloorAndVault(hall, floor, dark, wall, gold);
        BuildWalls(hall, scene, wall, column, carved, gold, iron, fire);
        BuildGateAndCorridor(root, scene, floor, wall, column, iron, fire);
        BuildNorthDoor(root, scene, wall, carved, gold);
        BuildAltar(root, scene, dark, carved, gold, sanctum);
        BuildDais(root, scene, outcome, column, carved, gold, dark, fire);
        BuildBalconies(root, wall, dark, iron);
        BuildPrison(root, scene, outcome, options, iron, dark, gold);
        BuildStatues(root, carved, dark);
        BuildChains(root, iron);
        BuildWallSymbols(root, scene);
        BuildPlatforms(root, scene, outcome, dark, gold);
        BuildAir(root, scene, options, sanctum);
        return scene;
    }

    // ------------------------------------------------------------ the hall

    private static void BuildFloorAndVault(Transform hall, Material floor, Material dark, Material wall, Material gold)
    {
        // The turned floor mesh below gets no collider, so this 70 × 1 × 70 box, with its top at y
        // = 0, is what holds players up.
        Collider(hall, "FloorCollider", new Vector3(0f, -0.5f, 0f), new Vector3(70f, 1f, 70f));
        Turned(hall, "Floor", MeshKit.Cylinder(33f, 0.5f, 64), floor, new Vector3(0f, -0.5f, 0f), false);

        // Two gold inlay rings on the floor around the altar.
        var axis = DungeonLayout.Altar;
        // Vec3 holds doubles, hence the casts; the altar's height is dropped so the rings lie on
        // the floor.
        Vector3 centre = new((float)axis.X, 0f, (float)axis.Z);
        // Each ring is a closed four-point lathe profile 0.03 high: the outer one between radii
        // 13.0 and 13.6, the inner one between 6.0 and 6.4, both centred on the altar rather than
        // on the hall.
        Turned(hall, "InlayOuter", MeshKit.Lathe([new Vector2(13.6f, 0f), new Vector2(13.6f, 0.03f), new Vector2(13.0f, 0.03f), new Vector2(13.0f, 0f)], 64), gold, centre, false);
        Turned(hall, "InlayInner", MeshKit.Lathe([new Vector2(6.4f, 0f), new Vector2(6.4f, 0.03f), new Vector2(6.0f, 0.03f), new Vector2(6.0f, 0f)], 48), gold, centre, false);

        // A dark band from radius 27.5 to 32 around the hall's own centre, running under the wall
        // bays at 31.5.
        Turned(hall, "WallBand", MeshKit.Lathe([new Vector2(32f, 0f), new Vector2(32f, 0.04f), new Vector2(27.5f, 0.04f), new Vector2(27.5f, 0f)], 64), dark, Vector3.zero, false);

        // Vaulted ceiling: a surface of revolution, eight ribs and the cornice
        // ring where ribs spring from the wall.
        const float cap = 32.5f, eave = 22f;
        // The profile runs from the crown (radius 0, height 29.5) out to the eave (radius 32.5,
        // height 22). The eave sits a metre below the wall tops at 23 and a metre outside the wall
        // line, so the dome rests behind the walls with no gap.
        Vector2[] profile =
        [
            new(0f, eave + 7.5f), new(6f, eave + 7.1f), new(12f, eave + 6f), new(18f, eave + 4.3f),
            new(24f, eave + 2.2f), new(28f, eave + 0.8f), new(cap, eave),
        ];
        // Non-convex because a convex MeshCollider would take the dome's hull, a solid lid filling
        // the space under it; non-convex keeps collision on the curved surface itself.
        Turned(hall, "Vault", MeshKit.Lathe(profile, 48, 0.2f, prefix: LatheMeshPrefix), wall, Vector3.zero, true)
            .GetComponent<MeshCollider>().convex = false;
        // Eight ribs 45 degrees apart, each built as one box per profile segment: six segments, so
        // 48 boxes.
        for (int i = 0; i < 8; i++)
        {
            float bearing = 45f * i;
            for (int s = 0; s < profile.Length - 1; s++)
            {
                Vector2 a = profile[s], b = profile[s + 1];
                Vector2 mid = (a + b) / 2f;
                float length = Vector2.Distance(a, b);
                // The segment's slope in degrees; for the first segment, from (0, 29.5) to (6,
                // 29.1), atan2(0.4, 6) ≈ 3.8.
                float tilt = Mathf.Atan2(a.y - b.y, b.x - a.x) * Mathf.Rad2Deg;
                // Each box is centred on its segment's midpoint and lowered by 0.3, half its 0.6
                // height, so its top follows the vault; the extra 0.2 of length makes neighbouring
                // boxes overlap at the joints.
                var rib = Block(hall, "Rib", Polar(bearing, mid.x) + Vector3.up * (mid.y - 0.3f), new Vector3(0.8f, 0.6f, length + 0.2f), wall, bearing);
                // Replaces the plain yaw that Block applied with the same yaw plus the segment's
                // pitch.
                rib.transform.localRotation = Quaternion.Euler(tilt, bearing, 0f);
            }
        }
        // The cornice profile reaches from just outside the dome's rim to 1.4 inside it, 1.2 to 0
        // below the eave, a ledge where the ribs meet the wall.
        Turned(hall, "Cornice", MeshKit.Lathe([new Vector2(cap + 0.5f, eave - 1.2f), new Vector2(cap - 1.2f, eave - 1.0f),
            new Vector2(cap - 1.4f, eave - 0.4f), new Vector2(cap + 0.5f, eave)], 64), dark, Vector3.zero, false);
    }

    /// <summary>
    /// Sets 32 wall bays on a ring of radius 31.5, leaves out two bays at the gate (bearing 180)
    /// and two at the north door (bearing 0), then places pilasters and torches on the bay
    /// boundaries.
    /// </summary>
    private static void BuildWalls(Transform hall, DungeonScene scene, Material wall, Material column, Material carved, Material gold, Material iron, Color fire)
    {
        const float arc = 360f / 32f;
        const float radius = 31.5f, height = 23f;
        // The chord of one 11.25° bay plus 0.6 overlap: 2 × 31.5 × sin(5.625°) ≈ 6.17, so each
        // wall block is about 6.78 wide and neighbours cross at the corners.
        float segmentWidth = 2f * radius * Mathf.Sin(arc * Mathf.Deg2Rad / 2f) + 0.6f;
        int firesPlaced = 0;

        for (int i = 0; i < 32; i++)
        {
            // Bays are centred half a step off the boundaries: bay 0 at 5.625°, bay 15 at
            // 174.375°.
            float bearing = arc * (i + 0.5f);
            // A bay is left out when its centre is within one bay of an opening: bays 15 and 16
            // (174.4° and 185.6°) make the gate gap and bays 0 and 31 the door gap, while bay 14
            // at 163.1° is 16.9° away and stays.
            bool gateBay = Mathf.Abs(Mathf.DeltaAngle(bearing, 180f)) < arc;
            bool doorBay = Mathf.Abs(Mathf.DeltaAngle(bearing, 0f)) < arc;
            if (!gateBay && !doorBay)
            {
                // The block is a metre taller than the wall height and centred 0.5 lower, so it
                // spans y −1 to 23 and reaches below the floor surface.
                Block(hall, "Wall", Polar(bearing, radius) + Vector3.up * (height / 2f - 0.5f),
                    new Vector3(segmentWidth, height + 1f, 3f), wall, bearing, true);

                // A pointed arch in relief, once every four bays, a dark scar behind it
                // so it reads as recessed.
                if (i % 4 == 1)
                {
                    // Niches fall on bays 1, 5, 9 … 29, none of which is left out, so all eight
                    // are built; each sits 1.9 inside the wall line and is turned to face the
                    // centre.
                    var niche = Turned(hall, "Arch", MeshKit.Arch(2.6f, 3.3f, 1.2f, 5.5f, 16), carved, Polar(bearing, radius - 1.9f) + Vector3.up * 5.5f);
                    niche.transform.localRotation = Quaternion.Euler(0f, bearing + 180f, 0f);
                    // The dark panel sits between the wall's inner face (radius 30) and the arch
                    // at 29.6, so it shows through the arch's opening.
                    Block(hall, "ArchShadow", Polar(bearing, radius - 1.45f) + Vector3.up * 4.2f, new Vector3(5.2f, 8.4f, 0.2f), Dark, bearing);
                }
            }

            // A pilaster between bays, kept clear of the gate and the north door.
            float between = arc * i;
            // Boundaries within 18° (1.6 bays) of an opening are skipped: 15, 16 and 17 at the
            // gate and 31, 0 and 1 at the door, so the nearest pilasters flank each gap at 22.5°
            // from its centre.
            if (Mathf.Abs(Mathf.DeltaAngle(between, 180f)) >= arc * 1.6f && Mathf.Abs(Mathf.DeltaAngle(between, 0f)) >= arc * 1.6f)
            {
                Vector3 at = Polar(between, radius - 1.6f);
                Turned(hall, "Pilaster", MeshKit.Cylinder(0.85f, height, 16), column, at);
                // The round pilaster is given a square box collider of its full height rather than
                // a mesh collider.
                Collider(hall, "PilasterCollider", at + Vector3.up * height / 2f, new Vector3(1.6f, height, 1.6f), between);
                Turned(hall, "PilasterBase", MeshKit.Frustum(1.25f, 1.0f, 0.8f, 16), carved, at);
                Turned(hall, "PilasterCapital", MeshKit.Frustum(0.95f, 1.3f, 0.7f, 16), gold, at + Vector3.up * (height - 2.4f));

                if (i % 2 == 0)
                {
                    // A torch on every other pilaster, lit in order from the gate.
                    Vector3 at2 = Polar(between, radius - 2.65f) + Vector3.up * 4.2f;
                    // Set 2.65 in from the wall line, about 0.2 in front of the pilaster's face,
                    // and turned to bearing + 180, which points at the hall's centre.
                    var flame = Torch(hall, at2, between + 180f, iron, fire, intensity: 2.6f);
                    // Order grows with angular distance from the gate, from 0.15 there to 0.95
                    // opposite it. The pilasters beside the gate, at 157.5° and 202.5°, get 0.15 +
                    // 0.8 × 22.5 / 180 = 0.25; the one at 22.5° gets 0.85. Torches mirrored across
                    // the axis share a value.
                    flame.Order = 0.15f + 0.8f * (Mathf.Abs(Mathf.DeltaAngle(between, 180f)) / 180f);
                    scene.Torches.Add(flame);
                    firesPlaced++;
                }
            }
        }
    }

    // ------------------------------------------------------- approach

    private static void BuildGateAndCorridor(Transform root, DungeonScene scene, Material floor, Material wall, Material column, Material iron, Color fire)
    {
        // Builds the gate in the opening at bearing 180 and the corridor leading to it; scene
        // receives the two leaf hinges and every corridor torch.
        var gate = Group(root, "Gate", Vector3.zero);
        // The gate's wall plane sits 1.2 short of DungeonLayout.Gate on the z axis.
        float z = (float)DungeonLayout.Gate.Z - 1.2f;
        const float halfWidth = 4f, arch = 7.5f;

        // The arch springs at y = 7.5 with the outer radius 6.2 that Spandrels is given; like the
        // vault its collider is non-convex, since a convex hull would close the opening.
        Turned(gate, "GateArch", MeshKit.Arch(halfWidth + 0.2f, halfWidth + 2.2f, 3.6f, arch), column,
            new Vector3(0f, arch, z), true).GetComponent<MeshCollider>().convex = false;
        // Each side wall is 7 wide and centred 9.5 out, so it spans 6 to 13 from the axis, just
        // overlapping the arch's outer edge at 6.2, and rises from −1 to 24.
        Block(gate, "GateWallL", new Vector3(-(halfWidth + 5.5f), 11.5f, z), new Vector3(7f, 25f, 3.6f), wall, 0f, true);
        Block(gate, "GateWallR", new Vector3(halfWidth + 5.5f, 11.5f, z), new Vector3(7f, 25f, 3.6f), wall, 0f, true);
        // The lintel spans x −6.2 to 6.2 and y 14 to 23; its bottom edge is the 14 passed to
        // Spandrels.
        Block(gate, "GateLintel", new Vector3(0f, 18.5f, z), new Vector3(2 * halfWidth + 4.4f, 9f, 3.6f), wall, 0f, true);
        Spandrels(gate, springY: arch, outer: halfWidth + 2.2f, lintelBottom: 14f, z: z,
            depth: 3f, wall);
        // A thin plate 2.1 off the wall plane, with no collider.
        Block(gate, "GateHeader", new Vector3(0f, 12.2f, z - 2.1f), new Vector3(2 * halfWidth + 3f, 4.4f, 0.6f), wall, 0f, false);

        // Two leaves, hung on their jambs.
        scene.GateLeft = Group(gate, "LeafLeftHinge", new Vector3(-halfWidth, 0f, z - 0.6f));
        // Both hinges sit on the jambs at x = ±4, 0.6 off the wall plane; turning either group
        // about its y axis swings its leaf.
        scene.GateRight = Group(gate, "LeafRightHinge", new Vector3(halfWidth, 0f, z - 0.6f));
        // side points from each hinge toward the centre line, +1 on the left and −1 on the right,
        // so each 4-wide leaf is centred 2 from its hinge and the two meet at x = 0.
        foreach (var (hinge, side) in new[] { (scene.GateLeft, 1f), (scene.GateRight, -1f) })
        {
            Block(hinge, "Leaf", new Vector3(side * halfWidth / 2f, 4.8f, 0f), new Vector3(halfWidth, 9.6f, 0.45f), iron, 0f, true);
            for (int b = 0; b < 4; b++)
            {
                Block(hinge, "Band", new Vector3(side * halfWidth / 2f, 1.2f + b * 2.4f, -0.3f), new Vector3(halfWidth - 0.1f, 0.25f, 0.15f), Steel, 0f);
            }
            // The ring profile repeats its first point to close, and the 90° turn about x stands
            // the ring upright on the leaf, 0.8 from the meeting edge.
            Turned(hinge, "Ring", MeshKit.Lathe([new Vector2(0.35f, -0.05f), new Vector2(0.35f, 0.05f), new Vector2(0.27f, 0.05f), new Vector2(0.27f, -0.05f), new Vector2(0.35f, -0.05f)], 16),
                Gold, new Vector3(side * (halfWidth - 0.8f), 4.2f, -0.35f)).transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
        }

        // A torch-lit corridor with arches, leading up to the gate.
        var corridor = Group(root, "Corridor", Vector3.zero);
        const float corridorLength = 28f;
        float corridorNear = (float)DungeonLayout.Gate.Z - 2.5f;
        // corridorNear is the end by the gate; corridorMid is the corridor's midpoint, 14 back,
        // where every full-length block is centred.
        float corridorMid = corridorNear - corridorLength / 2f;
        // Ten wide and 30 long, a metre past the 28 span at each end.
        Collider(corridor, "CorridorFloorCollider", new Vector3(0f, -0.5f, corridorMid),
            new Vector3(2 * halfWidth + 2f, 1f, corridorLength + 2f));
        Block(corridor, "CorridorFloor", new Vector3(0f, -0.25f, corridorMid), new Vector3(2 * halfWidth + 1f, 0.5f, corridorLength + 1f), floor);
        // Walls centred at x = ±5 and 2 thick have their inner faces at ±4, the gate's half-width.
        Block(corridor, "CorridorWallL", new Vector3(-halfWidth - 1f, 5f, corridorMid), new Vector3(2f, 10f, corridorLength + 1f), wall, 0f, true);
        Block(corridor, "CorridorWallR", new Vector3(halfWidth + 1f, 5f, corridorMid), new Vector3(2f, 10f, corridorLength + 1f), wall, 0f, true);
        Block(corridor, "CorridorCeiling", new Vector3(0f, 10.5f, corridorMid), new Vector3(2 * halfWidth + 4f, 1f, corridorLength + 1f), wall, 0f, true);
        // Closes the far end 28.5 back from corridorNear.
        Block(corridor, "CorridorEnd", new Vector3(0f, 5f, corridorNear - corridorLength - 0.5f), new Vector3(2 * halfWidth + 2f, 10f, 1f), wall, 0f, true);
        // Arches at 3.5, 10.5, 17.5 and 24.5 behind the near end, 7 apart.
        for (int c = 0; c < 4; c++)
        {
            float a = corridorNear - 3.5f - c * 7f;
            Turned(corridor, "CorridorArch", MeshKit.Arch(halfWidth - 0.2f, halfWidth + 0.4f, 0.9f, 6.5f), column, new Vector3(0f, 6.5f, a));
        }
        int turn = 0;
        // Torch pairs at 2, 7, 12, 17 and 22 back; 27 fails the strict > against corridorNear −
        // 27, so there are five pairs.
        for (float a = corridorNear - 2f; a > corridorNear - corridorLength + 1f; a -= 5f)
        {
            foreach (float side in new[] { -1f, 1f })
            {
                // Left torches at x = −3.65 face bearing 90, which points along +x, and right ones
                // 270, so each faces across the corridor with its bracket toward its own wall.
                var flame = Torch(corridor, new Vector3(side * (halfWidth - 0.35f), 3.6f, a), side < 0f ? 90 : 270, iron, fire, intensity: 2.2f);
                flame.Corridor = true;
                // Both torches of a pair share turn / 12, from 0 nearest the gate to 4/12 ≈ 0.33
                // farthest; Corridor marks them apart from the hall torches, whose Order starts at
                // 0.15.
                flame.Order = turn / 12f;
                scene.Torches.Add(flame);
            }
            turn++;
        }
    }

    // -------------------------------------------------- the north door

    private static void BuildNorthDoor(Transform root, DungeonScene scene, Material wall, Material carved, Material gold)
    {
        // Builds the opening at bearing 0 like the gate but wider, closes it with two slabs whose
        // transforms scene keeps, and adds an open-fronted chamber behind it with its glow and
        // light.
        var door = Group(root, "NorthDoor", Vector3.zero);
        // Offset 1.3 beyond DungeonLayout.NorthDoor, on the opposite side from the gate's 1.2.
        float z = (float)DungeonLayout.NorthDoor.Z + 1.3f;
        const float halfWidth = 5.2f, arch = 9f;

        Turned(door, "DoorArch", MeshKit.Arch(halfWidth, halfWidth + 1.8f, 3.6f, arch), carved,
            new Vector3(0f, arch, z), true).GetComponent<MeshCollider>().convex = false;
        // Walls 5 wide centred 9.5 out span 7 to 12, meeting the arch's outer radius of 7, and
        // rise from −1 to 24.
        Block(door, "DoorWallL", new Vector3(-(halfWidth + 4.3f), 11.5f, z), new Vector3(5f, 25f, 3.6f), wall, 0f, true);
        Block(door, "DoorWallR", new Vector3(halfWidth + 4.3f, 11.5f, z), new Vector3(5f, 25f, 3.6f), wall, 0f, true);
        // The lintel spans x ±7 and y 17 to 24; its bottom is the 17 passed to Spandrels.
        Block(door, "DoorLintel", new Vector3(0f, 20.5f, z), new Vector3(2 * halfWidth + 3.6f, 7f, 3.6f), wall, 0f, true);
        Spandrels(door, springY: arch, outer: halfWidth + 1.8f, lintelBottom: 17f, z: z,
            depth: 3f, wall);

        // Two stone slabs closing the doorway.
        scene.NorthDoorLeft = Block(door, "SlabLeft", new Vector3(-(halfWidth - 0.1f) / 2f, 7f, z - 0.4f), new Vector3(halfWidth - 0.1f, 14f, 1f), carved, 0f, true).transform;
        // Each slab is 5.1 wide and centred 2.55 from the axis, so the two meet at the centre line
        // and stop 0.1 short of each jamb; they stand 14 high, 0.4 in front of the wall plane.
        scene.NorthDoorRight = Block(door, "SlabRight", new Vector3((halfWidth - 0.1f) / 2f, 7f, z - 0.4f), new Vector3(halfWidth - 0.1f, 14f, 1f), carved, 0f, true).transform;
        foreach (var slab in new[] { scene.NorthDoorLeft, scene.NorthDoorRight })
        {
            // The seam is a child of the slab, so it moves with the slab, and its numbers are in
            // the slab's own space.
            Block(slab, "GoldSeam", new Vector3(0f, 0.38f, -0.52f), new Vector3(0.9f, 0.02f, 0.05f), gold, 0f);
        }

        // The observation chamber: a box behind the doorway, open so the hall can see in.
        Block(door, "ChamberBack", new Vector3(0f, 12f, z + 6.5f), new Vector3(16f, 25f, 1f), carved, 0f, true);
        Block(door, "ChamberL", new Vector3(-7.5f, 12f, z + 4.15f), new Vector3(1f, 25f, 4.7f), wall, 0f, true);
        Block(door, "ChamberR", new Vector3(7.5f, 12f, z + 4.15f), new Vector3(1f, 25f, 4.7f), wall, 0f, true);
        Block(door, "ChamberRoof", new Vector3(0f, 24f, z + 4.15f), new Vector3(16f, 1f, 4.7f), wall, 0f, true);
        Block(door, "ChamberFloor", new Vector3(0f, -0.25f, z + 4.15f), new Vector3(16f, 0.5f, 4.7f), gold, 0f, true);
        // Glow and light start at alpha 0 and intensity 0, so the chamber is dark until something
        // raises them.
        scene.ChamberGlow = Decal(door, "ChamberGlow", MeshKit.WallQuad(11f, 13f), SoftDot,
            new Color(1f, 0.72f, 0.3f, 0f), new Vector3(0f, 7f, z + 5.4f), Quaternion.identity);
        scene.ChamberLight = PointLight(door, "ChamberLight", new Vector3(0f, 7f, z + 3.5f), new Color(1f, 0.75f, 0.35f), 0f, range: 22f);
    }

    // The spandrel: the wall between the top of a rectangular opening and the curve of
    // its arch, filled on either side with half-metre-wide blocks that reach down to
    // the arch.
    private static void Spandrels(Transform parent, float springY, float outer, float lintelBottom, float z, float depth, Material material)
    {
        // Splits the width from 0 to outer into 0.5-wide courses: for the gate's outer radius 6.2
        // that is ceil(12.4) = 13 courses, the last only 0.2 wide.
        const float step = 0.5f;
        int courses = Mathf.CeilToInt(outer / step);
        float springs = lintelBottom + 0.2f;                  // it overlaps the lintel: no seam to shoot through
        for (int i = 0; i < courses; i++)
        {
            float low = i * step;
            float high = Mathf.Min(outer, low + step);
            float topYOf(float x)
                => springY + Mathf.Sqrt(Mathf.Max(0f, outer * outer - x * x));
            // The block's bottom is the arch circle at the course's outer edge, where the curve is
            // lowest, so it covers the curve across its whole width. Gate example: springY 7.5,
            // outer 6.2, first course high 0.5, top = 7.5 + √(38.44 − 0.25) ≈ 13.68, so the block
            // is 14.2 − 13.68 = 0.52 tall.
            float top = topYOf(high);
            // Skipped when the curve at that edge already reaches the lintel, leaving less than
            // 0.01 to fill.
            if (springs - top < 0.01f) continue;
            foreach (float side in new[] { -1f, 1f })
            {
                // Mirrored to both sides of the axis; the extra 0.02 of width makes adjoining
                // courses overlap.
                Block(parent, "Spandrel", new Vector3(side * (low + high) / 2f, (top + springs) / 2f, z),
                    new Vector3(high - low + 0.02f, springs - top, depth), material);
            }
        }
    }

    // ---------------------------------------------------------- the altar

    private static void BuildAltar(Transform root, DungeonScene scene, Material dark, Material carved, Material gold, bool sanctum)
    {
        // The altar group stands at DungeonLayout.Altar, and every position below is relative to
        // it.
        var altar = Group(root, "Altar", DungeonLayout.Altar);
        // Two dark steps, a carved body with a gold band, and four gold claws on top.
        Turned(altar, "Step1", MeshKit.Cylinder(3.2f, 0.3f, 40), dark, Vector3.zero, true);
        Turned(altar, "Step2", MeshKit.Cylinder(2.6f, 0.6f, 40), dark, Vector3.zero, true);
        // The body starts at 0.6, the top of the second step, narrows to a waist of radius 1.3 at
        // 1.35 and ends in a flat top of radius 1.6 at height 1.6.
        Turned(altar, "Body", MeshKit.Lathe(
        [
            new Vector2(0f, 0.6f), new Vector2(1.7f, 0.6f), new Vector2(1.45f, 0.9f),
            new Vector2(1.3f, 1.35f), new Vector2(1.6f, 1.5f), new Vector2(1.6f, 1.6f), new Vector2(0f, 1.6f),
        ], 32), carved, Vector3.zero, true);
        // The band hugs the body's rim just outside radius 1.6, between heights 1.42 and 1.64.
        Turned(altar, "GoldBand", MeshKit.Lathe([new Vector2(1.62f, 1.42f), new Vector2(1.66f, 1.5f),
            new Vector2(1.66f, 1.62f), new Vector2(1.50f, 1.64f)], 32), gold, Vector3.zero, false);
        for (int i = 0; i < 4; i++)
        {
            float bearing = i * 90f + 45f;
            // Claws at 45°, 135°, 225° and 315°, 1.05 out and 2.05 up, each tipped 18° on its own
            // bearing.
            var claw = Block(altar, "Claw", Polar(bearing, 1.05f) + Vector3.up * 2.05f, new Vector3(0.18f, 1.1f, 0.3f), gold, bearing);
            claw.transform.localRotation = Quaternion.Euler(-18f, bearing, 0f);
        }

        // The altar holds a glowing crystal in a cold tint, more violet in the sanctum.
        var core = sanctum ? new Color(0.55f, 0.50f, 1f) : new Color(0.40f, 0.75f, 1f);
        // The crystal has its own group, stored as AltarCrystal, 2 up; the crystal itself is
        // offset 0.2 below that group's origin.
        scene.AltarCrystal = Group(altar, "Core", new Vector3(0f, 2f, 0f));
        Glowing(scene.AltarCrystal, "Crystal", MeshKit.Crystal(0.38f, 1.25f, 6), new Color(core.r, core.g, core.b, 0.9f), new Vector3(0f, -0.2f, 0f));
        // The only light in this file created above zero, at 0.2.
        scene.AltarLight = PointLight(altar, "CoreLight", new Vector3(0f, 2.4f, 0f), core, 0.2f, range: 14f);

        // Both rune rings take the crystal's colour at alpha 0; the small one sits 0.02 above the
        // altar's top at 1.6, the large one 0.04 above the floor.
        scene.AltarTopRing = Decal(altar, "TopRunes", MeshKit.FlatQuad(3.1f), RuneCircle,
            new Color(core.r, core.g, core.b, 0f), new Vector3(0f, 1.62f, 0f), Quaternion.identity);
        scene.AltarFloorRing = Decal(altar, "FloorRunes", MeshKit.FlatQuad(9.5f), RuneCircle,
            new Color(core.r, core.g, core.b, 0f), new Vector3(0f, 0.04f, 0f), Quaternion.identity);

        // A stone slab for the award, its icon hidden until shown.
        scene.AwardSlab = Block(altar, "AwardSlab", new Vector3(0f, 2.2f, 3.4f), new Vector3(3.8f, 4.4f, 0.6f), carved, 180f, true).transform;
        // The frame straddles the slab's top edge at 4.4.
        Block(altar, "AwardSlabFrame", new Vector3(0f, 4.5f, 3.4f), new Vector3(4.2f, 0.3f, 0.8f), gold, 180f, false);
        // The icon sits 0.35 from the slab's centre, 0.05 clear of its face, and starts both
        // transparent and disabled.
        scene.AwardIcon = Decal(altar, "AwardIcon", MeshKit.WallQuad(2.8f, 2.8f), SoftDot,
            new Color(1f, 1f, 1f, 0f), new Vector3(0f, 2.5f, 3.05f), Quaternion.identity);
        scene.AwardIcon.enabled = false;
    }

    /// <summary>
    /// Builds the stepped dais, its stair and rails, the throne in its hidden position, the three
    /// podiums with their rune rings and lights, a pillar for each further rank, and four braziers.
    /// </summary>
    private static void BuildDais(Transform root, DungeonScene scene, CeremonyOutcome outcome, Material column,
        Material carved, Material gold, Material dark, Color fire)
    {
        var dais = Group(root, "Dais", Vector3.zero);

        // Three steps, each narrower and higher than the last.
        float platformTop = 3f;                            // the top step's height
        // All steps run back to z = 27; their fronts are at 15.5, 16.6 and 17.7.
        float stepZ0 = 15.5f, stepZ1 = 27f;
        // Each step is a solid block from the floor, so the higher, narrower ones stand inside the
        // lower ones; only the top step gets the carved stone.
        for (int s = 0; s < 3; s++)
        {
            float near = stepZ0 + s * 1.1f, height = s + 1f;           // 1, 2, 3 m
            float halflen = 9f - s * 0.7f;                             // 18, 16.6, 15.2 m wide
            Block(dais, $"Step{s}", new Vector3(0f, height / 2f, (near + stepZ1) / 2f),
                new Vector3(2 * halflen, height, stepZ1 - near), s == 2 ? carved : column, 0f, true);
            // Trim along the top of each step's front edge.
            Block(dais, $"StepTrim{s}", new Vector3(0f, height - 0.04f, near + 0.06f), new Vector3(2 * halflen, 0.1f, 0.14f), gold, 0f);
        }
        // A central stair of fourteen risers up to the top step.
        const int risers = 14;
        // The stair runs from z = 12.3, 3.2 in front of the lowest step, to 17.9, just past the
        // top step's front at 17.7.
        float throatZ = stepZ0 - 3.2f, topZ = stepZ0 + 2.2f + 0.2f;
        for (int r = 0; r < risers; r++)
        {
            // Riser r starts at lerp(12.3, 17.9, r / 14); each tread is 5.6 / 14 = 0.4 deep.
            float t = (float)r / risers;
            float forward = Mathf.Lerp(throatZ, topZ, t);
            float height = platformTop * (r + 1) / risers;
            // Each riser is a solid block from the floor back to 18.4, so it overlaps those behind
            // it. Riser 0 is 3/14 ≈ 0.21 high from 12.3; riser 13 is 3 high from 17.5, level with
            // the top step.
            Block(dais, "Stair", new Vector3(0f, height / 2f, (forward + topZ + 0.5f) / 2f),
                new Vector3(5.2f, height, topZ + 0.5f - forward), column, 0f, true);
        }
        // Sloped rails along both sides of the stair.
        float slopeAngle = Mathf.Atan2(platformTop, topZ - throatZ) * Mathf.Rad2Deg;
        // Rails pitch by atan2(3, 5.6) ≈ 28°, the stair's overall slope; at x = ±2.85 and 0.5
        // wide, their inner faces touch the stair's 5.2 width.
        Block(dais, "StairRailL", new Vector3(-2.85f, platformTop / 2f + 0.3f, (throatZ + topZ) / 2f),
            new Vector3(0.5f, 0.6f, topZ - throatZ), carved, 0f).transform.localRotation = Quaternion.Euler(-slopeAngle, 0f, 0f);
        Block(dais, "StairRailR", new Vector3(2.85f, platformTop / 2f + 0.3f, (throatZ + topZ) / 2f),
            new Vector3(0.5f, 0.6f, topZ - throatZ), carved, 0f).transform.localRotation = Quaternion.Euler(-slopeAngle, 0f, 0f);

        // The winner's platform, with its throne
        var podiumRunes = scene.PodiumRunes;
        // The ring starts at alpha 0, while the colour stored beside it keeps alpha 1.
        var firstRunes = Decal(dais, "FirstRunes", MeshKit.FlatQuad(3.4f), RuneCircle, new Color(1f, 0.8f, 0.3f, 0f),
            ToUnity(DungeonLayout.FirstPlace) + Vector3.up * 0.03f, Quaternion.identity);
        // podiumRunes is the scene's own list, so first place takes index 0 and PodiumBlock then
        // adds second and third.
        podiumRunes.Add((firstRunes, new Color(1f, 0.8f, 0.3f)));

        scene.ThroneY = (float)DungeonLayout.Throne.Y;
        // The throne begins inside its block, so the rise reads as a woken statue rather than a platform materialising.
        scene.ThroneHiddenY = scene.ThroneY - 6.8f;
        // The group starts at ThroneHiddenY, 6.8 below ThroneY, which is the full height of the
        // throne's back, so the seat and back begin wholly below ThroneY.
        scene.Throne = Group(dais, "Throne", new Vector3((float)DungeonLayout.Throne.X, scene.ThroneHiddenY, (float)DungeonLayout.Throne.Z));
        BuildThrone(scene.Throne, carved, gold, dark);
        scene.ThroneLight = PointLight(dais, "ThroneLight",
            ToUnity(DungeonLayout.Throne) + new Vector3(0f, 5.5f, -2.5f), new Color(1f, 0.78f, 0.38f), 0f, range: 14f);
        // PodiumLights ends up in this order: first place, the steps light, second, third; all
        // start at intensity 0.
        scene.PodiumLights.Add(PointLight(dais, "FirstLight",
            ToUnity(DungeonLayout.FirstPlace) + new Vector3(0f, 4.5f, -1.5f), new Color(1f, 0.8f, 0.4f), 0f, range: 9f));
        scene.PodiumLights.Add(PointLight(dais, "StepsLight", new Vector3(0f, 4.6f, 11.5f), new Color(1f, 0.72f, 0.4f), 0f, range: 11f));

        // The second and third place podiums.
        foreach (var (name, spot, trim, light) in new (string, Vec3, Material, Color)[] {
            ("Second", DungeonLayout.SecondPodium, Steel, new Color(0.75f, 0.85f, 1f)),
            ("Third", DungeonLayout.ThirdPodium, GoldRock, new Color(1f, 0.6f, 0.3f)) })
        {
            PodiumBlock(dais, scene, name, spot, trim, light);
        }

        // A stone pillar for every further rank.
        for (int rank = 4; rank <= outcome.Entrants.Count; rank++)
        {
            // With three entrants or fewer this loop adds nothing; otherwise each rank from 4 gets
            // a cylinder from the floor up to its spot's height.
            var spot = DungeonLayout.PodiumSpot(rank);
            Vector3 p = ToUnity(spot.Position);
            Turned(dais, $"Stone{rank}", MeshKit.Cylinder(0.95f, p.y, 20), dark, new Vector3(p.x, 0f, p.z), true);
        }

        // Braziers in the corners, far enough from the stage to be scenery.
        var braziers = new List<DungeonScene.Fire>();
        // Two braziers on the top step (y = 3) at z 24.5 and two on the floor at z 14.2 flanking
        // the front of the dais.
        foreach (var corner in new[]
        {
            new Vector3(-6.2f, platformTop, 24.5f), new Vector3(6.2f, platformTop, 24.5f),
            new Vector3(-10.3f, 0f, 14.2f), new Vector3(10.3f, 0f, 14.2f),
        })
        {
            braziers.Add(Brazier(dais, corner, carved, gold, fire));
        }
        scene.Braziers.AddRange(braziers);
    }

    /// <summary>
    /// Builds one podium whose stone top is at the given point and adds its rune ring and light to
    /// the scene's lists after the first-place entries.
    /// </summary>
    private static void PodiumBlock(Transform dais, DungeonScene scene, string name, Vec3 top, Material trim, Color light)
    {
        // The block's own stone top sits at `top`, its renderer and collider together.
        Vector3 p = ToUnity(top);
        // A 3.3-square solid block from the floor to p.y; the 3.5-wide cap spans p.y − 0.13 to p.y
        // + 0.01 and overhangs 0.1 on each side.
        Block(dais, name + "Block", new Vector3(p.x, p.y / 2f, p.z), new Vector3(3.3f, p.y, 3.3f), Column, 0f, true);
        Block(dais, name + "Cap", new Vector3(p.x, p.y - 0.06f, p.z), new Vector3(3.5f, 0.14f, 3.5f), trim, 0f);
        for (int side = 0; side < 4; side++)
        {
            float bearing = side * 90f;
            // Each strip is first placed at half height on one face, 1.68 out, just past the
            // block's 1.65 half-width, and turned with its bearing; it is then raised by p.y / 2 −
            // 0.35, so it ends 0.35 below the top.
            Block(dais, name + "Edge", new Vector3(p.x, p.y / 2f, p.z) + Polar(bearing, 1.68f), new Vector3(3.36f, 0.12f, 0.06f), trim, bearing)
                .transform.localPosition += Vector3.up * (p.y / 2f - 0.35f);
        }
        var runes = Decal(dais, name + "Runes", MeshKit.FlatQuad(3f), RuneCircle,
            new Color(light.r, light.g, light.b, 0f), p + Vector3.up * 0.03f, Quaternion.identity);
        scene.PodiumRunes.Add((runes, light));
        // Light 4 above and 1.5 back from the top, at intensity 0.
        scene.PodiumLights.Add(PointLight(dais, name + "Light", p + new Vector3(0f, 4f, -1.5f), light, 0f, range: 9f));
    }

    /// <summary>
    /// Builds the throne in the group's local space: seat top at 1.1, back up to 6.8, arms, gold
    /// trim and spires; only the stone parts get colliders.
    /// </summary>
    private static void BuildThrone(Transform t, Material carved, Material gold, Material dark)
    {
        Block(t, "Seat", new Vector3(0f, 0.55f, 0f), new Vector3(2.6f, 1.1f, 2.0f), carved, 0f, true);
        Block(t, "Cushion", new Vector3(0f, 1.15f, -0.1f), new Vector3(2.0f, 0.12f, 1.6f), dark);
        Block(t, "Back", new Vector3(0f, 3.4f, 0.85f), new Vector3(2.8f, 6.8f, 0.6f), carved, 0f, true);
        Block(t, "ArmL", new Vector3(-1.45f, 1.5f, -0.05f), new Vector3(0.45f, 0.9f, 2.1f), carved, 0f, true);
        Block(t, "ArmR", new Vector3(1.45f, 1.5f, -0.05f), new Vector3(0.45f, 0.9f, 2.1f), carved, 0f, true);
        Block(t, "BackTrimL", new Vector3(-1.42f, 3.4f, 0.5f), new Vector3(0.12f, 6.6f, 0.12f), gold, 0f);
        Block(t, "BackTrimR", new Vector3(1.42f, 3.4f, 0.5f), new Vector3(0.12f, 6.6f, 0.12f), gold, 0f);
        Block(t, "BackTrimTop", new Vector3(0f, 6.75f, 0.5f), new Vector3(2.9f, 0.16f, 0.2f), gold, 0f);
        // Three spires behind the back, the middle one tallest.
        foreach (float x in new[] { -1.2f, 0f, 1.2f })
        {
            // The middle spire is 2.2 tall and the outer two 1.4, all rising from the top of the
            // back.
            float h = x == 0f ? 2.2f : 1.4f;
            Turned(t, "Spire", MeshKit.Frustum(0.28f, 0.02f, h, 8), gold, new Vector3(x, 6.8f, 0.85f));
        }
        // At z 0.5 the rune sits just in front of the back's face at 0.55, level with the trim
        // strips.
        Glowing(t, "BackRune", MeshKit.Crystal(0.3f, 0.9f, 4), new Color(1f, 0.75f, 0.3f, 0.95f), new Vector3(0f, 5.2f, 0.5f));
    }

    // ------------------------------------------------------ the crowd

    private static void BuildBalconies(Transform root, Material wall, Material dark, Material iron)
    {
        var balconies = Group(root, "Balconies", Vector3.zero);
        // The balcony floor's top is at 6.5 and its outer edge at 30.2; a depth of 4 centres the
        // segments on radius 28.2.
        const float floorY = 6.5f, outer = 30.2f, depth = 4f, radius = outer - depth / 2f;
        foreach (var side in new[] { 1f, -1f })
        {
            // Ten segments per side, 6.5° apart, from 55°; 120 fails the strict <, so the last
            // starts at 113.5.
            for (float bearing = 55f; bearing < 120f; bearing += 6.5f)
            {
                // Each segment is centred half a step in, 58.25° to 116.75°; the other side
                // mirrors them to 360 − b, 243.25° to 301.75°.
                float b = side > 0f ? bearing + 3.25f : 360f - bearing - 3.25f;
                // The chord of one 6.5° step at radius 28.2 plus 0.5 overlap: 2 × 28.2 ×
                // sin(3.25°) ≈ 3.2, so about 3.7 wide.
                float width = 2f * radius * Mathf.Sin(6.5f * Mathf.Deg2Rad / 2f) + 0.5f;
                Block(balconies, "BalconyFloor", Polar(b, radius) + Vector3.up * (floorY - 0.4f), new Vector3(width, 0.8f, depth), dark, b, true);
                // Rail and post stand at radius 26.35, the floor's inner edge (30.2 − 4) plus
                // 0.15.
                Block(balconies, "Rail", Polar(b, outer - depth + 0.15f) + Vector3.up * (floorY + 0.55f), new Vector3(width, 0.3f, 0.3f), iron, b, true);
                Block(balconies, "RailPost", Polar(b, outer - depth + 0.15f) + Vector3.up * (floorY + 0.25f), new Vector3(0.2f, 0.6f, 0.2f), iron, b);
                // A wall-coloured bracket under the floor near its outer edge.
                Block(balconies, "Corbel", Polar(b, outer - 0.9f) + Vector3.up * (floorY - 1.4f), new Vector3(0.7f, 1.4f, 1.6f), wall, b);
            }
            // A curving stair of 24 risers, climbing along the wall up to the balcony's end.
            const int risers = 24, aisleFirst = 152, aisleLast = 119;
            float height = floorY, ascentRadius = outer - 1.45f;
            for (int r = 0; r < risers; r++)
            {
                // Riser r sits at fraction (r + 0.5) / 24 of the sweep from 152° down to 119°, so
                // the first is at about 151.3° and the last at about 119.7°, next to the balcony's
                // end at 120°.
                float t = (r + 0.5f) / risers;
                float b = Mathf.Lerp(aisleFirst, aisleLast, t);
                b = side > 0f ? b : 360f - b;
                // Heights rise 6.5 / 24 ≈ 0.27 per riser, so the 24th reaches the balcony floor at
                // 6.5.
                float h = height * (r + 1) / risers;
                // The chord of one riser's 33 / 24 = 1.375° share at radius 28.75, about 0.69,
                // plus 0.35 overlap; the mirrored bearings give the same 33° span.
                float width = 2f * ascentRadius * Mathf.Sin(Mathf.Abs(Mathf.DeltaAngle(side > 0f ? aisleFirst : 360f - aisleFirst, side > 0f ? aisleLast : 360f - aisleLast)) / risers * 0.5f * Mathf.Deg2Rad) + 0.35f;
                // Like the dais stair, each riser is solid from the floor up.
                Block(balconies, "BalconyStair", Polar(b, ascentRadius) + Vector3.up * (h / 2f), new Vector3(width, h, 2.6f), wall, b, true);
            }
        }
    }

    // ------------------------------------------------ the prison

    private static void BuildPrison(Transform root, DungeonScene scene, CeremonyOutcome outcome, DungeonOptions options,
        Material iron, Material dark, Material gold)
    {
        var prison = Group(root, "Prison", Vector3.zero);
        Vector3 cagePosition = ToUnity(DungeonLayout.Cage);
        Vector3 direction = new Vector3(cagePosition.x, 0f, cagePosition.z).normalized;
        // The cage's horizontal direction as a bearing in Polar's convention (x from sine, z from
        // cosine), so the niche below is built in the wall straight behind the cage, 28.8 out.
        float degrees = Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg;
        Vector3 niche = Polar(degrees, 28.8f);

        // A niche in the outer wall: a floor and a grate of bars.
        Block(prison, "NicheFloor", niche + Vector3.up * 0.15f, new Vector3(7f, 0.3f, 3f), dark, degrees, true);
        // Eleven bars 0.55 apart across ±2.75, set 0.9 in front of the niche centre in its own
        // frame, with their bases at floor level.
        for (int b = -5; b <= 5; b++)
        {
            var bar = Vector3.right * (b * 0.55f) + Vector3.up * 2.6f + Vector3.forward * -0.9f;
            // Quaternion.Euler(0, degrees, 0) turns each local offset into the niche's frame, so
            // the grate lies across the niche whatever its bearing.
            Turned(prison, "Grate", MeshKit.Cylinder(0.05f, 5.2f, 6), iron, niche + Quaternion.Euler(0f, degrees, 0f) * bar - Vector3.up * 2.6f);
        }
        Block(prison, "GrateTop", niche + Quaternion.Euler(0f, degrees, 0f) * new Vector3(0f, 5.2f, -0.9f), new Vector3(6.4f, 0.25f, 0.25f), iron, degrees);
        Block(prison, "GrateBottom", niche + Quaternion.Euler(0f, degrees, 0f) * new Vector3(0f, 0.4f, -0.9f), new Vector3(6.4f, 0.2f, 0.2f), iron, degrees);
        // Three chains hanging in the niche.
        for (int i = 0; i < 3; i++)
        {
            // Anchors at local x −2, 0 and 2, 7.5 up, with drops of 3.5, 4.5 and 5.5.
            Vector3 anchor = niche + Quaternion.Euler(0f, degrees, 0f) * new Vector3(-2 + i * 2f, 7.5f, -0.4f);
            Chain(prison, anchor, anchor + Vector3.down * (3.5f + i), iron);
        }

        // The niche above is always built; the cage and every scene field about it exist only when
        // the outcome is Cage, and are left as they were otherwise.
        if (outcome.Cage != CageDecision.Cage)
        {
            return;
        }

        scene.CageHanging = options.HangingCage;
        // The group takes the cage's x and z but scene.CageHiddenY for its height, read from the
        // component.
        var cage = Group(prison, "Cage", new Vector3(cagePosition.x, scene.CageHiddenY, cagePosition.z));
        scene.Cage = cage;
        const float cageRadius = 1.9f, cageHeight = 4.2f;
        // BarsHittable picks between the world layer and the character-hull-only layer, and the
        // choice applies to all twenty bars, door bars included.
        int barLayer = options.BarsHittable ? LayerIndex.world.intVal : LayerIndex.collideWithCharacterHullOnly.intVal;
        // A base disc 0.25 wider than the ring of bars, from 0.25 below the group's origin to 0.25
        // above.
        Turned(cage, "Base", MeshKit.Lathe([new Vector2(0f, -0.25f), new Vector2(cageRadius + 0.25f, -0.25f),
            new Vector2(cageRadius + 0.25f, 0.05f), new Vector2(cageRadius, 0.25f), new Vector2(0f, 0.25f)], 24), iron, Vector3.zero, true);
        // The dome spans heights 4.2 to 5.4, closing over the bar tops.
        Turned(cage, "Dome", MeshKit.Lathe([new Vector2(cageRadius + 0.15f, cageHeight), new Vector2(cageRadius + 0.15f, cageHeight + 0.25f),
            new Vector2(cageRadius * 0.6f, cageHeight + 0.9f), new Vector2(0.2f, cageHeight + 1.2f), new Vector2(0f, cageHeight + 1.2f)], 24), iron, Vector3.zero, true);
        Turned(cage, "RimGold", MeshKit.Lathe([new Vector2(cageRadius + 0.2f, cageHeight - 0.1f), new Vector2(cageRadius + 0.2f, cageHeight + 0.05f),
            new Vector2(cageRadius + 0.05f, cageHeight + 0.05f), new Vector2(cageRadius + 0.05f, cageHeight - 0.1f)], 24), gold, Vector3.zero, false);

        // The door faces the second place podium and swings on a hinge to one side of it.
        Vector3 toSecond = ToUnity(DungeonLayout.PodiumSpot(2).Position) - cagePosition;
        // Flattened so the door bearing depends only on horizontal direction.
        toSecond.y = 0f;
        float doorBearing = Mathf.Atan2(toSecond.x, toSecond.z) * Mathf.Rad2Deg;
        // The hinge is on the rim 30° round from the door's centre, outside the ±27° span of door
        // bars, so the door turns about the edge of its own opening.
        scene.CageDoor = Group(cage, "DoorHinge", Polar(doorBearing - 30f, cageRadius));
        for (int s = 0; s < 20; s++)
        {
            float barBearing = s * 360f / 20f;
            // Bars are 18° apart, so two or three lie within 27° of the door: three when the door
            // bearing falls on a bar, two when it falls midway.
            bool onDoor = Mathf.Abs(Mathf.DeltaAngle(barBearing, doorBearing)) < 27f;
            Transform holder = onDoor ? scene.CageDoor : cage;
            Vector3 at = Polar(barBearing, cageRadius);
            // Door bars take their position minus the hinge's, so they stand where a cage bar
            // would while turning with the hinge.
            var cageBar = Turned(holder, "Bar", MeshKit.Cylinder(0.06f, cageHeight, 8), iron, onDoor ? at - scene.CageDoor.localPosition : at);
            // A 0.36-square box over the bar's full height, much thicker than the bar's radius of
            // 0.06.
            var box = cageBar.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, cageHeight / 2f, 0f);
            box.size = new Vector3(0.36f, cageHeight, 0.36f);
            cageBar.layer = barLayer;
            if (onDoor)
            {
                // Only the door bars' boxes go into CageDoorColliders.
                scene.CageDoorColliders.Add(box);
            }
        }
        // The lock sits on the door bearing just outside the rim, 1.6 up, expressed relative to
        // the hinge so it turns with the door.
        scene.CageLock = Group(scene.CageDoor, "Lock", Polar(doorBearing, cageRadius + 0.12f) - scene.CageDoor.localPosition + Vector3.up * 1.6f);
        Block(scene.CageLock, "LockBody", Vector3.zero, new Vector3(0.45f, 0.55f, 0.2f), gold, doorBearing);
        Turned(scene.CageLock, "Shackle", MeshKit.Lathe([new Vector2(0.17f, -0.04f), new Vector2(0.17f, 0.04f), new Vector2(0.12f, 0.04f), new Vector2(0.12f, -0.04f), new Vector2(0.17f, -0.04f)], 12),
            iron, new Vector3(0f, 0.34f, 0f)).transform.localRotation = Quaternion.Euler(90f, doorBearing, 0f);

        // Four chains from the dome up to the vault.
        for (int c = 0; c < 4; c++)
        {
            // Anchors at the four diagonals, 1.045 out and 5.15 up, just under the dome's top at
            // 5.4.
            Vector3 top = Polar(c * 90 + 45, cageRadius * 0.55f) + Vector3.up * (cageHeight + 0.95f);
            var chain = Group(cage, "Chain", top);
            // Each chain rises 25 from its own group; 25 / 0.32 rounds to 78 links.
            Chain(chain, Vector3.zero, Vector3.up * 25f, iron);
            scene.CageChains.Add(chain);
        }
        // Red rune ring and light, both at alpha or intensity 0.
        scene.CageRunes = Decal(prison, "CageRunes", MeshKit.FlatQuad(cageRadius * 2f + 2.2f), RuneCircle,
            new Color(1f, 0.15f, 0.1f, 0f), new Vector3(cagePosition.x, 0.04f, cagePosition.z), Quaternion.identity);
        scene.CageLight = PointLight(prison, "CageLight", new Vector3(cagePosition.x, cageHeight + 1.5f, cagePosition.z), new Color(1f, 0.18f, 0.12f), 0f, range: 9f);
    }

    // ------------------------------------------------------- decoration

    private static void BuildStatues(Transform root, Material carved, Material dark)
    {
        var statues = Group(root, "Statues", Vector3.zero);
        int index = 0;
        // Four broken statues at ±32° and ±140°, 25.5 out, each group turned to bearing + 180 so
        // all four stand the same way relative to the centre.
        foreach (float bearing in new[] { 32f, -32f, 140f, -140f })
        {
            var statue = Group(statues, $"Statue{index}", Polar(bearing, 25.5f));
            statue.localRotation = Quaternion.Euler(0f, bearing + 180f, 0f);
            // Indices alternate, so 32° and 140° are even and −32° and −140° odd; each pair across
            // the axis swaps the torso roll, raised arm, stump and head side.
            bool even = index % 2 == 0;
            Block(statue, "Plinth", new Vector3(0f, 0.7f, 0f), new Vector3(3f, 1.4f, 3f), dark, 0f, true);
            Block(statue, "LegL", new Vector3(-0.6f, 2.6f, 0f), new Vector3(0.8f, 2.4f, 0.9f), carved, 0f, true);
            Block(statue, "LegR", new Vector3(0.6f, 2.4f, 0.1f), new Vector3(0.8f, 2f, 0.9f), carved, 0f, true);
            Block(statue, "Torso", new Vector3(0f, 4.9f, 0.2f), new Vector3(2.2f, 2.6f, 1.4f), carved, 0f, true)
                .transform.localRotation = Quaternion.Euler(14f, 0f, even ? 6f : -6f);
            Block(statue, "Arm", new Vector3(even ? 1.5f : -1.5f, 4.6f, -0.3f), new Vector3(0.6f, 2.4f, 0.6f), carved)
                .transform.localRotation = Quaternion.Euler(-30f, 0f, even ? 20f : -20f);
            Block(statue, "Stump", new Vector3(even ? -1.3f : 1.3f, 5.6f, 0.2f), new Vector3(0.6f, 0.6f, 0.6f), carved);
            // The head has fallen and lies in front of the plinth.
            Turned(statue, "FallenHead", MeshKit.Crystal(0.7f, 1.6f, 5), carved, new Vector3(even ? 1.7f : -1.7f, 0.5f, -2.1f), true)
                .transform.localRotation = Quaternion.Euler(78f, 25f * index, 0f);
            // Rubble positions and turns come only from the loop index, so every statue gets the
            // same fixed scatter on every build.
            for (int i = 0; i < 4; i++)
            {
                Block(statue, "Rubble", new Vector3(-1.5f + i * 0.9f, 0.18f, -1.9f - i % 2 * 0.6f), new Vector3(0.45f, 0.35f, 0.4f), dark)
                    .transform.localRotation = Quaternion.Euler(i * 23f, i * 47f, i * 11f);
            }
            index++;
        }
    }

    private static void BuildChains(Transform root, Material iron)
    {
        // Eight chains hung from the vault, each with its own fixed bearing, radius and drop.
        var chains = Group(root, "Chains", Vector3.zero);
        // Bearing, distance from the centre and drop of each chain hanging from the vault.
        foreach (var (bearing, radius, drop) in new (float, float, float)[]
        {
            (20f, 16f, 7f), (-20f, 16f, 9f), (70f, 21f, 11f), (-75f, 19f, 6f),
            (115f, 22f, 8f), (-115f, 20f, 10f), (160f, 18f, 7f), (-165f, 17f, 9f),
        })
        {
            // Each chain hangs from 25.5 up and is 3.5 longer than its listed drop: −75° is the
            // shortest at 9.5, 70° the longest at 14.5.
            Vector3 top = Polar(bearing, radius) + Vector3.up * 25.5f;
            Chain(chains, top, top + Vector3.down * (drop + 3.5f), iron);
        }
    }

    private static void BuildWallSymbols(Transform root, DungeonScene scene)
    {
        var symbols = Group(root, "WallSymbols", Vector3.zero);
        for (int i = 0; i < 14; i++)
        {
            // Fourteen bearings from −150° to 150° in steps of 300 / 13 ≈ 23.1°.
            float bearing = -150f + i * (300f / 13f);
            // None above the gate.
            if (Mathf.Abs(Mathf.DeltaAngle(bearing, 180f)) < 18f) continue;
            // Radius 29.9, just inside the wall face at 30, and 12.5 up; each symbol is turned to
            // its own bearing.
            Vector3 at = Polar(bearing, 29.9f) + Vector3.up * 12.5f;
            // Each symbol passes a different number, 1000 + i, to Rune and starts at alpha 0 in a
            // warm tint.
            var symbol = Decal(symbols, "Symbol", MeshKit.WallQuad(3.2f, 3.2f), Rune(1000 + i),
                new Color(1f, 0.8f, 0.35f, 0f), at, Quaternion.Euler(0f, bearing, 0f));
            scene.WallSymbols.Add(symbol);
        }
    }

    // ------------------------------------------------------ the players

    private static void BuildPlatforms(Transform root, DungeonScene scene, CeremonyOutcome outcome, Material dark, Material gold)
    {
        var platforms = Group(root, "Platforms", Vector3.zero);
        // PlatformOrder decides which entrant stands on which platform; the index i is then the
        // slot passed with the count to DungeonLayout.Platform.
        var order = DungeonLayout.PlatformOrder(outcome.Entrants.Select(e => e.Id));
        for (int i = 0; i < order.Count; i++)
        {
            var spot = DungeonLayout.Platform(i, order.Count);
            Vector3 at = ToUnity(spot.Position);
            var stand = Group(platforms, $"Platform{order[i].Value}", at);
            Turned(stand, "Stone", MeshKit.Lathe([new Vector2(0f, -0.3f), new Vector2(1.35f, -0.3f), new Vector2(1.35f, 0.15f),
                new Vector2(1.2f, 0.3f), new Vector2(0f, 0.3f)], 32), dark, Vector3.zero, true);
            Turned(stand, "Rim", MeshKit.Lathe([new Vector2(1.37f, 0.02f), new Vector2(1.37f, 0.12f), new Vector2(1.3f, 0.14f),
                new Vector2(1.3f, 0.02f)], 32), gold, Vector3.zero, false);

            // Top is 0.3 above the group origin, the flat top of the stone profile; BaseY keeps
            // the origin's height.
            var platform = new DungeonScene.Platform
            {
                Id = order[i],
                Root = stand,
                BaseY = at.y,
                Top = at + Vector3.up * 0.3f,
            };
            // The ring sits at 0.32, just above the stone's top, in the same cold blue as the rune
            // and light, all at alpha or intensity 0.
            platform.Ring = Decal(stand, "Ring", MeshKit.FlatQuad(2.5f), RuneCircle,
                new Color(0.4f, 0.75f, 1f, 0f), new Vector3(0f, 0.32f, 0f), Quaternion.identity);
            // The player's rune lies on the floor in front of the platform.
            platform.Rune = Decal(platforms, $"Rune{order[i].Value}", MeshKit.FlatQuad(1.6f), Rune(order[i].Value),
                new Color(0.4f, 0.75f, 1f, 0f), at + Quaternion.Euler(0f, (float)spot.Yaw, 0f) * new Vector3(0f, 0.03f, 2.1f),
                Quaternion.Euler(0f, (float)spot.Yaw + 180f, 0f));
            // A small light 1.2 above the platform, range 4.5, starting at 0.
            platform.Light = PointLight(stand, "Light", new Vector3(0f, 1.2f, 0f), new Color(0.4f, 0.75f, 1f), 0f, range: 4.5f);
            scene.Platforms.Add(platform);

            // A player who has left is stood in for by a silhouette.
            var entrant = outcome.Of(order[i]);
            // A silhouette appears only when the outcome has an entrant for this id and that
            // entrant is not connected; an id with no entrant gets none.
            if (entrant is not null && !entrant.Connected)
            {
                Silhouette(stand, Quaternion.Euler(0f, (float)spot.Yaw, 0f));
            }
        }
    }

    /// <summary>
    /// Builds a faint human shape from turned meshes on the platform's top (0.3 up), turned to the
    /// spot's yaw.
    /// </summary>
    private static void Silhouette(Transform platform, Quaternion facing)
    {
        var figure = Group(platform, "Silhouette", new Vector3(0f, 0.3f, 0f));
        figure.localRotation = facing;
        // Dark blue-grey at 0.78 alpha, shared by body, head and arms.
        var shade = new Color(0.12f, 0.14f, 0.2f, 0.78f);
        // The body profile is 1.6 tall, widest at the shoulders (0.36 at 1.35); the head sits on
        // top and adds 0.34.
        Glowing(figure, "Body", MeshKit.Lathe([new Vector2(0f, 0f), new Vector2(0.28f, 0f), new Vector2(0.24f, 0.75f), new Vector2(0.3f, 0.95f),
            new Vector2(0.36f, 1.35f), new Vector2(0.3f, 1.5f), new Vector2(0.12f, 1.58f), new Vector2(0f, 1.6f)], 16), shade, Vector3.zero);
        Glowing(figure, "Head", MeshKit.Lathe([new Vector2(0f, 0f), new Vector2(0.12f, 0.03f), new Vector2(0.17f, 0.14f), new Vector2(0.15f, 0.27f),
            new Vector2(0.08f, 0.33f), new Vector2(0f, 0.34f)], 14), shade, new Vector3(0f, 1.6f, 0f));
        foreach (float side in new[] { -1f, 1f })
        {
            // Arms at x = ±0.38, each tilted 8° about z, mirrored by side.
            Glowing(figure, "Arm", MeshKit.Frustum(0.09f, 0.06f, 0.75f, 8), shade, new Vector3(side * 0.38f, 0.72f, 0f))
                .transform.localRotation = Quaternion.Euler(0f, 0f, side * 8f);
        }
        Decal(figure, "Shadow", MeshKit.FlatQuad(1.6f), SoftDot, new Color(0.35f, 0.45f, 0.7f, 0.45f), new Vector3(0f, 0.02f, 0f), Quaternion.identity);
    }

    // ------------------------------------------------------ atmosphere

    private static void BuildAir(Transform root, DungeonScene scene, DungeonOptions options, bool sanctum)
    {
        // Effects and Fog are percentages clamped to 0–1; at zero effects, or without a glow
        // material, nothing is built and Dust and FloorFog stay unset.
        float amount = Mathf.Clamp01(options.Effects / 100f);
        if (amount <= 0f) return;
        var glow = DungeonMaterials.ParticleGlow();
        if (glow == null) return;

        // Dust drifting slowly through the hall.
        var dustObject = new GameObject("Dust");
        dustObject.transform.SetParent(root, false);
        dustObject.transform.localPosition = new Vector3(0f, 8f, 0f);
        var dust = dustObject.AddComponent<ParticleSystem>();
        var main = dust.main;
        main.loop = true;
        main.startLifetime = 14f;
        main.startSpeed = 0.15f;
        main.startSize = new ParticleSystem.MinMaxCurve(0.04f, 0.12f);
        main.startColor = sanctum ? new Color(0.7f, 0.75f, 1f, 0.35f) : new Color(1f, 0.85f, 0.65f, 0.35f);
        // Effects scales particle counts: at 50 the dust keeps at most 250 particles and emits 17
        // a second.
        main.maxParticles = (int)(500f * amount);
        // World space keeps live particles in place if the root moves.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        // A tiny negative gravity makes the dust rise very slowly instead of settling.
        main.gravityModifier = -0.002f;
        var emission = dust.emission;
        emission.rateOverTime = 34f * amount;
        var shape = dust.shape;
        shape.shapeType = ParticleSystemShapeType.Box;
        // The box is centred 8 up, so it spans y 1 to 15, and its 26 half-width keeps spawning
        // inside the walls.
        shape.scale = new Vector3(52f, 14f, 52f);
        var noise = dust.noise;
        noise.enabled = true;
        noise.strength = 0.25f;
        noise.frequency = 0.15f;
        var color = dust.colorOverLifetime;
        color.enabled = true;
        color.color = new ParticleSystem.MinMaxGradient(Fade());
        dustObject.GetComponent<ParticleSystemRenderer>().sharedMaterial = glow;
        scene.Dust = dust;

        // Fog is reached only once Effects is above zero; Fog then sets the fog's alpha (0.07 at
        // 100) while Effects sets its count and rate, so Fog 100 with Effects 50 gives alpha 0.07,
        // up to 80 particles and 5.5 a second.
        float fog = Mathf.Clamp01(options.Fog / 100f);
        if (fog <= 0f) return;

        // Low fog lying flat over the floor.
        var fogObject = new GameObject("FloorFog");
        fogObject.transform.SetParent(root, false);
        fogObject.transform.localPosition = new Vector3(0f, 0.6f, 0f);
        var floorFog = fogObject.AddComponent<ParticleSystem>();
        var fogMain = floorFog.main;
        fogMain.loop = true;
        fogMain.startLifetime = 12f;
        fogMain.startSpeed = 0.2f;
        fogMain.startSize = new ParticleSystem.MinMaxCurve(5f, 9f);
        fogMain.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
        fogMain.startColor = sanctum ? new Color(0.45f, 0.5f, 0.75f, 0.07f * fog) : new Color(0.55f, 0.45f, 0.38f, 0.07f * fog);
        fogMain.maxParticles = (int)(160f * amount);
        fogMain.simulationSpace = ParticleSystemSimulationSpace.World;
        var fogEmission = floorFog.emission;
        fogEmission.rateOverTime = 11f * amount;
        var fogShape = floorFog.shape;
        fogShape.shapeType = ParticleSystemShapeType.Box;
        // A thin box 56 × 0.4 × 56 centred 0.6 up, spawning just above the floor.
        fogShape.scale = new Vector3(56f, 0.4f, 56f);
        var fogColor = floorFog.colorOverLifetime;
        fogColor.enabled = true;
        fogColor.color = new ParticleSystem.MinMaxGradient(Fade());
        var fogRenderer = fogObject.GetComponent<ParticleSystemRenderer>();
        fogRenderer.sharedMaterial = glow;
        // Horizontal billboards lie flat over the floor, and the random start rotation keeps the
        // large flat sprites from lining up.
        fogRenderer.renderMode = ParticleSystemRenderMode.HorizontalBillboard;
        scene.FloorFog = floorFog;
    }

    // ------------------------------------------------------------ fires

    private static DungeonScene.Fire Torch(Transform parent, Vector3 pos, float facing, Material iron, Color color, float intensity)
    {
        // Builds a torch under its own group and returns it as an unlit Fire: emission off, light
        // at 0, halo at alpha 0, with Intensity holding the value passed in; Order and Corridor
        // are left to the caller.
        var root = Group(parent, "Torch", pos);
        // The torch turns to face the given bearing; its bracket slants back to the wall.
        root.localRotation = Quaternion.Euler(0f, facing, 0f);
        // The bracket hangs below and behind the cup on local −z, tipped 35° back toward the wall.
        Block(root, "Bracket", new Vector3(0f, -0.45f, -0.25f), new Vector3(0.12f, 0.12f, 0.6f), iron, 0f)
            .transform.localRotation = Quaternion.Euler(-35f, 0f, 0f);
        Turned(root, "Cup", MeshKit.Lathe([new Vector2(0.05f, -0.35f), new Vector2(0.2f, -0.1f), new Vector2(0.26f, 0.05f), new Vector2(0.18f, 0.05f), new Vector2(0f, -0.12f)], 12), iron, Vector3.zero);
        // Flames at the cup's mouth, size 0.5, 26 a second once lit.
        var flames = Flames(root, new Vector3(0f, 0.05f, 0f), size: 0.5f, rate: 26);
        // The light sits 0.6 up and 0.4 forward, away from the wall.
        return new DungeonScene.Fire
        {
            Flames = flames,
            Light = PointLight(root, "Light", new Vector3(0f, 0.6f, 0.4f), color, 0f, range: 12f),
            Glow = Decal(root, "Halo", MeshKit.WallQuad(1.6f, 1.6f), SoftDot,
                new Color(color.r, color.g, color.b, 0f), new Vector3(0f, 0.35f, 0.05f), Quaternion.identity),
            Intensity = intensity,
            Color = color,
        };
    }

    /// <summary>
    /// Builds a brazier like Torch but larger, with a fixed Intensity of 3.4 and Order 0.5 for
    /// every brazier.
    /// </summary>
    private static DungeonScene.Fire Brazier(Transform parent, Vector3 pos, Material carved, Material gold, Color color)
    {
        var root = Group(parent, "Brazier", pos);
        Turned(root, "Pedestal", MeshKit.Lathe(
        [
            new Vector2(0f, 0f), new Vector2(0.8f, 0f), new Vector2(0.8f, 0.2f),
            new Vector2(0.45f, 0.35f), new Vector2(0.35f, 1.3f), new Vector2(0.6f, 1.45f), new Vector2(0f, 1.45f),
        ], 20), carved, Vector3.zero, true);
        Turned(root, "Bowl", MeshKit.Lathe([new Vector2(0.3f, 1.4f), new Vector2(1.0f, 1.7f),
            new Vector2(1.25f, 2.05f), new Vector2(1.10f, 2.05f), new Vector2(0.9f, 1.85f), new Vector2(0f, 1.75f)], 24), gold, Vector3.zero, false);
        // Flames 1.85 up, inside the bowl, size 1.5, 60 a second once lit.
        var flames = Flames(root, new Vector3(0f, 1.85f, 0f), size: 1.5f, rate: 60);
        return new DungeonScene.Fire
        {
            Flames = flames,
            Light = PointLight(root, "Light", new Vector3(0f, 3.2f, 0f), color, 0f, range: 14f),
            Glow = Decal(root, "Halo", MeshKit.FlatQuad(3.2f), SoftDot,
                new Color(color.r, color.g, color.b, 0f), new Vector3(0f, 1.9f, 0f), Quaternion.identity),
            Intensity = 3.4f,
            Color = color,
            Order = 0.5f,
        };
    }

    /// <summary>
    /// Builds a looping flame emitter whose speed, particle size and cone radius all grow linearly
    /// with size: a torch (0.5) emits at speed 0.3–0.65, a brazier (1.5) at 0.9–1.95.
    /// </summary>
    private static ParticleSystem Flames(Transform parent, Vector3 pos, float size, int rate)
    {
        var go = new GameObject("Flames");
        go.transform.SetParent(parent, false);
        go.transform.localPosition = pos;
        // The cone emits along local +z; turning −90° about x points it up.
        go.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
        var ps = go.AddComponent<ParticleSystem>();
        var main = ps.main;
        main.loop = true;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.45f, 0.8f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.6f * size, 1.3f * size);
        main.startSize = new ParticleSystem.MinMaxCurve(0.35f * size, 0.65f * size);
        main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
        // Lifetimes are at most 0.8 s, so about 0.8 × rate particles are alive at once; twice the
        // rate leaves headroom.
        main.maxParticles = rate * 2;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        var emission = ps.emission;
        emission.rateOverTime = rate;
        emission.enabled = false;                       // starts unlit
        var shape = ps.shape;
        shape.shapeType = ParticleSystemShapeType.Cone;
        shape.angle = 8f;                                // the spread that makes it a flame and not a jet
        shape.radius = 0.12f * size;                     // a small base rather than a single point
        var size2 = ps.sizeOverLifetime;
        size2.enabled = true;
        // Particles start at 70% size, swell to full at 30% of their life and shrink to 10% by the
        // end.
        size2.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 0.7f), new Keyframe(0.3f, 1f), new Keyframe(1f, 0.1f)));
        var color = ps.colorOverLifetime;
        color.enabled = true;
        color.color = new ParticleSystem.MinMaxGradient(Fade());
        // The fire material is used when DungeonMaterials has one, the shared particle glow
        // otherwise.
        go.GetComponent<ParticleSystemRenderer>().sharedMaterial = DungeonMaterials.Fire ?? DungeonMaterials.ParticleGlow();
        return ps;
    }

    /// <summary>Links hanging between two points: short boxes about 0.32 m apart, each turned a quarter from the last.</summary>
    private static void Chain(Transform parent, Vector3 from, Vector3 to, Material iron)
    {
        var length = (to - from).magnitude;
        // At least two links, otherwise one per 0.32: a 10.5 chain gets round(32.8) = 33.
        int links = Mathf.Max(2, Mathf.RoundToInt(length / 0.32f));
        // Turns each link's long axis, local y, onto the chain's direction.
        var along = Quaternion.FromToRotation(Vector3.up, (to - from).normalized);
        // One mesh shared by every link of this chain.
        var mesh = MeshKit.Box(new Vector3(0.07f, 0.4f, 0.2f), 0.25f);
        for (int i = 0; i < links; i++)
        {
            var go = new GameObject("Link");
            go.transform.SetParent(parent, false);
            // Link i is centred at fraction (i + 0.5) / links, so the end links sit half a spacing
            // in from each end.
            go.transform.localPosition = from + (to - from) * ((i + 0.5f) / links);
            // Every other link is turned a further 90° about the chain's axis.
            go.transform.localRotation = along * Quaternion.Euler(0f, i % 2 == 0 ? 0f : 90f, 0f);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = Mat(iron);
        }
    }

    /// <summary>
    /// An alpha-only gradient shared by dust, fog and flames: white throughout, alpha 0 at birth, 1
    /// at 20% of life, 0.8 at 60% and 0 at death, so particles neither pop in nor out.
    /// </summary>
    private static Gradient Fade()
    {
        var g = new Gradient();
        g.SetKeys(
            [new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f)],
            [new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.2f), new GradientAlphaKey(0.8f, 0.6f), new GradientAlphaKey(0f, 1f)]);
        return g;
    }

    // ------------------------------------------------------------ helpers

    private const string LatheMeshPrefix = "UCA_Lathe";

    /// <summary>
    /// These helpers forward to PropKit with the same arguments; only the Vec3 overload of Group
    /// and ToUnity convert the layout's double-precision vectors.
    /// </summary>
    private static Transform Group(Transform parent, string name, Vector3 localPosition = default)
        => PropKit.Group(parent, name, localPosition);

    private static Transform Group(Transform parent, string name, Vec3 localPosition)
        => Group(parent, name, ToUnity(localPosition));

    /// <summary>
    /// Each double is cast to float.
    /// </summary>
    private static Vector3 ToUnity(Vec3 v) => new((float)v.X, (float)v.Y, (float)v.Z);

    /// <summary>
    /// Bearing 0 points along +z and 90 along +x, with y always 0: Polar(90, 2) = (2, 0, 0). The
    /// prison code gets bearings with Atan2(x, z) to match.
    /// </summary>
    private static Vector3 Polar(float degrees, float radius)
        => new(Mathf.Sin(degrees * Mathf.Deg2Rad) * radius, 0f, Mathf.Cos(degrees * Mathf.Deg2Rad) * radius);

    /// <summary>
    /// Yaw defaults to 0 and the collider to off; structural parts pass true.
    /// </summary>
    private static GameObject Block(Transform parent, string name, Vector3 center, Vector3 size, Material material,
        float yaw = 0f, bool collider = false)
        => PropKit.Block(parent, name, center, size, material, yaw, collider);

    private static void Collider(Transform parent, string name, Vector3 center, Vector3 size, float yaw = 0f)
        => PropKit.Collider(parent, name, center, size, yaw);

    private static GameObject Turned(Transform parent, string name, Mesh mesh, Material material,
        Vector3 position, bool collider = false)
        => PropKit.Turned(parent, name, mesh, material, position, collider);

    private static Renderer Glowing(Transform parent, string name, Mesh mesh, Color color, Vector3 position)
        => PropKit.Glowing(parent, name, mesh, color, position);

    private static Renderer Decal(Transform parent, string name, Mesh mesh, Texture texture, Color color, Vector3 position, Quaternion rotation)
        => PropKit.Decal(parent, name, mesh, texture, color, position, rotation);

    private static Light PointLight(Transform parent, string name, Vector3 position, Color color, float intensity, float range)
        => PropKit.PointLight(parent, name, position, color, intensity, range);

    private static Material Mat(Material material)
        => PropKit.Mat(material);
}
