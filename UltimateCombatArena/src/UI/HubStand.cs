/*
 * Assembles the report wall and the practice corner from PropKit blocks, lathe-turned meshes,
 * glowing strips, crystals and point lights, each fixture under its own group parented to the hub
 * root and placed at the hub origin. Heights are chained: each stage's top or face is computed
 * from the one before. The plinth carries the back wall, the wall's top sets the columns and
 * cornice, and the rim's face sets the light strips. Horizontal extents come from HubLayout for
 * the given hub size. A caller-owned StandParts collects pieces, strips and crystals, so one
 * instance can be passed to both builders in turn.
 */
using System;
using System.Collections.Generic;
using UltimateCombatArena.Core.Arenas;
using UltimateCombatArena.Endgame;
using UnityEngine;
using Object = UnityEngine.Object;

namespace UltimateCombatArena.UI
{
    /// <summary>
    /// Bodies collected while building a fixture: the piece count (detail
    /// readout), every strip renderer and every crystal.
    /// </summary>
    internal sealed class StandParts
    {
        /// <summary>
        /// Counts only objects that came back alive from PropKit, plus one per crystal; nothing
        /// here resets it, so it keeps growing across every builder given the same instance.
        /// </summary>
        public int Pieces { get; set; }
        public List<Renderer> Strips { get; } = new List<Renderer>();
        /// <summary>
        /// Holds each crystal's group transform, which is the parent of its glow mesh, not the
        /// renderer itself.
        /// </summary>
        public List<Transform> Crystals { get; } = new List<Transform>();
    }

    /// <summary>
    /// The hub's report wall: a gold-lit stand behind the panel's screens,
    /// flanked by crystal-crowned columns and topped by a cornice with a crest
    /// crystal, and a practice corner with a rune-ringed dais and a framed sign.
    /// </summary>
    internal static class HubStand
    {
        public static readonly Color Gold = new Color(1f, 0.78f, 0.32f);

        /// <summary>
        /// Standoff of a screen face from the stand's back wall, world metres.
        /// </summary>
        public const float ScreenInset = 0.63f;

        /// <summary>
        /// Thickness of the back wall and of every frame bar; the Column profile and the sign
        /// crystals reuse it as a plain length.
        /// </summary>
        private const float SlabDepth = 0.6f;
        /// <summary>
        /// Height of each plinth step and depth of the rim bars; the corner's sign columns also
        /// step out by it.
        /// </summary>
        private const float FrameDepth = 0.35f;

        /// <summary>
        /// Builds from the floor up: plinth, back wall, base course, gold rim and divider, bezel
        /// strips, flanking columns with crowns and lights, then cornice and crest. Worked through
        /// with lowTop 2.6 and frameTop 10.4, the back wall spans 0.7 to 11.1 m, the columns top
        /// out at 12.0 and the crest crystal sits at 13.3.
        /// </summary>
        public static Transform BuildStand(
            Transform hubRoot, Vector3 hubOrigin, float size, StandParts parts)
        {
            Transform root = Root(hubRoot, "UCA_HubStand", hubOrigin);
            var dark = DungeonMaterials.Dark;
            var gold = DungeonMaterials.WarmGold;
            float backZ = (float)HubLayout.StandBackZ(size);
            float standHalf = (float)HubLayout.StandHalfWidth;
            float frameHalf = (float)HubLayout.FrameHalfWidth;
            float screensHalf = (float)HubLayout.ScreensHalfWidth;
            float element = SlabDepth;

            // Lower stone course: a two-step plinth with a gold band on its top step.
            const float lowTop = 2.6f;
            // Top of the screen opening, which leaves the screens 7.8 m of height above lowTop.
            const float frameTop = lowTop + 7.8f;
            float centreY = (float)HubLayout.ScreenCentreY;
            // The low step reaches 2.8 m forward of backZ and the high step only 2 m, so the two
            // read as a stair.
            const float plinthExtent = 0.35f * 8f;
            // The low step covers heights 0 to 0.35 and is 1.2 m wider than the stand.
            parts.Pieces += Piece(PropKit.Block(root, "PlinthLow",
                new Vector3(0f, FrameDepth / 2f, backZ - plinthExtent / 2f),
                new Vector3(2f * standHalf + 1.2f, FrameDepth, plinthExtent),
                dark, 0f, true));
            // The high step covers 0.35 to 0.7 and is 0.4 m wider than the stand; its top at 0.7
            // is where the wall and the columns stand.
            parts.Pieces += Piece(PropKit.Block(root, "PlinthHigh",
                new Vector3(0f, 0.525f, backZ - 1f), new Vector3(2f * standHalf + 0.4f, FrameDepth, 2f),
                dark, 0f, true));
            // The band spans backZ − 1.95 to backZ − 2.01 and heights 0.69 to 0.73, so it
            // straddles the high step's front top edge.
            parts.Pieces += Piece(PropKit.Block(root, "PlinthBand",
                new Vector3(0f, 0.71f, backZ - 1.98f),
                new Vector3(2f * standHalf + 0.4f, 0.04f, 0.06f), gold, 0f, false));

            // Frame: the dark back wall rises from the plinth to just above the
            // frame's top bar.
            float backTop = frameTop + element + 0.1f;
            // Centred between 0.7 and backTop, so it stands on the high step; with backTop 11.1 it
            // is 10.4 m tall and runs from backZ to backZ − 0.6.
            parts.Pieces += Piece(PropKit.Block(root, "Back",
                new Vector3(0f, (0.7f + backTop) / 2f, backZ - 0.3f),
                new Vector3(2f * frameHalf, backTop - 0.7f, element), dark, 0f, true));

            // Base course recessed 15 cm in front of the back wall, below the frame.
            parts.Pieces += Piece(PropKit.Block(root, "BaseCourse",
                new Vector3(
                    0f, (0.7f + lowTop - element) / 2f, backZ - element - 0.15f),
                new Vector3(2f * frameHalf, lowTop - element - 0.7f, 0.3f),
                dark, 0f, false));

            // The rim: gold bars around both screens, split by a dark divider.
            float rimBackZ = backZ - element - 0.175f;
            // Screen height plus one bar at each end, 7.8 + 2 × 0.6 = 9.0 m, matching the span
            // from the bottom bar's underside at 2.0 to the top bar's top at 11.0.
            float frameHeight = frameTop - lowTop + 2f * element;
            // rimBackZ is 0.775 m in front of backZ, so the 0.35 m deep bars span backZ − 0.6 to
            // backZ − 0.95 and rest against the back wall's face.
            parts.Pieces += Piece(PropKit.Block(root, "FrameTop",
                new Vector3(0f, frameTop + element / 2f, rimBackZ),
                new Vector3(2f * frameHalf, element, FrameDepth), gold, 0f, false));
            parts.Pieces += Piece(PropKit.Block(root, "FrameBottom",
                new Vector3(0f, lowTop - element / 2f, rimBackZ),
                new Vector3(2f * frameHalf, element, FrameDepth), gold, 0f, false));
            // Side bars sit just outside the screens, with the inner edge at screensHalf and the
            // outer edge at screensHalf + 0.6.
            foreach (int side in new[] { -1, 1 })
                parts.Pieces += Piece(PropKit.Block(root, "FrameSide",
                    new Vector3(side * (screensHalf + element / 2f), centreY, rimBackZ),
                    new Vector3(element, frameHeight, FrameDepth), gold, 0f, false));
            // The divider is 0.45 m deep against the rim's 0.35, so it stands 5 cm proud on both
            // faces, and it covers x −0.4 to 0.4.
            parts.Pieces += Piece(PropKit.Block(root, "Divider",
                new Vector3(0f, centreY, rimBackZ), new Vector3(0.8f, frameHeight, 0.45f), dark, 0f, false));

            // Bezel light strips, 3 cm in front of the rim.
            float stripZ = rimBackZ - FrameDepth / 2f - 0.03f;
            // stripZ comes to backZ − 0.98, 3 cm clear of the rim face at backZ − 0.95. This strip
            // covers 10.39 to 10.47, overlapping the lower edge of the top bar.
            parts.Strips.Add(Strip(root, "StripTop",
                new Vector3(0f, frameTop + 0.03f, stripZ), new Vector3(2f * screensHalf, 0.08f, 0.05f)));
            parts.Strips.Add(Strip(root, "StripBottom",
                new Vector3(0f, lowTop - 0.03f, stripZ), new Vector3(2f * screensHalf, 0.08f, 0.05f)));
            // The outer pair sits 3 cm past screensHalf, on the side bars; the inner pair at ±0.43
            // sits 3 cm outside the divider's ±0.4 edges.
            foreach (float x in new[] { -screensHalf - 0.03f, -0.43f,
                0.43f, screensHalf + 0.03f })
                parts.Strips.Add(Strip(root, "StripSide", new Vector3(x, centreY, stripZ),
                    new Vector3(0.08f, frameTop - lowTop, 0.05f)));

            // Columns: the stand's two flanking stone columns with gold bands,
            // each crowned by a crystal.
            float columnHeight = backTop + 0.9f - 0.7f;
            // crownY is 11.85 and also serves as the cornice's centre height. columnHeight is 11.1
            // + 0.9 − 0.7 = 11.3, so a column standing at 0.7 tops out at 12.0.
            float crownY = backTop + 0.75f;
            foreach (int side in new[] { -1, 1 })
            {
                // Columns stand 0.8 m outside the frame's half-width, on the high step at 0.7 and
                // 0.9 m in front of backZ.
                var col = new Vector3(side * (frameHalf + 0.8f), 0.7f, backZ - 0.9f);
                parts.Pieces += Piece(PropKit.Turned(root, "Column",
                    Column(columnHeight), dark, col, true));
                // Placed columnHeight − 1.6 = 9.7 above the column foot, which puts it at 10.4,
                // level with frameTop.
                parts.Pieces += Piece(PropKit.Turned(root, "ColumnBand",
                    Band(0.74f, columnHeight - 1.6f), gold, col, false));

                // Low belt: a second gold band near the column's foot.
                parts.Pieces += Piece(PropKit.Turned(root, "ColumnBandLow",
                    Band(0.74f, 0.9f), gold, col, false));

                // Crowning crystal on a gold base above the column.
                var crownCentre = new Vector3(col.x, crownY + 0.86f, col.z);
                // crownCentre is at 12.71, the same height as the top of the cornice's upper gold
                // line, so the crown bases and the crest base share one level.
                parts.Pieces += Piece(PropKit.Turned(root, "ColumnCrystalBase",
                    MeshKit.Lathe(new[] { new Vector2(0f, 0f), new Vector2(0.55f, 0f),
                        new Vector2(0.4f, 0.18f), new Vector2(0.25f, 0.3f), new Vector2(0f, 0.3f) },
                        20, 0.5f, "UCA_Lathe"), gold, crownCentre, false));
                parts.Crystals.Add(Crystal(root, "ColumnCrystal",
                    crownCentre + Vector3.up * 0.45f, 0.3f, 0.9f, parts));
                // Each light sits 1.5 m from its column toward the centre, 2.5 m in front of it
                // and 11.0 m up.
                PropKit.PointLight(root, "ColumnLight",
                    col + new Vector3(-side * 1.5f, columnHeight - 1.0f, -2.5f),
                    new Color(1f, 0.82f, 0.55f), 1.4f, 16f);
            }

            // Cornice: a thick stone lintel crowning the stand between two gold
            // lines, with a central crest crystal above.
            float corniceTop = crownY;
            const float corniceHeight = 1.5f;
            // Spans 11.1 to 12.6, so its underside rests on the back wall's top at backTop; in
            // depth it runs 1.4 m forward from backZ.
            parts.Pieces += Piece(PropKit.Block(root, "Cornice",
                new Vector3(0f, corniceTop, backZ - 0.7f),
                new Vector3(2f * standHalf + element, corniceHeight, 1.4f), dark, 0f, true));
            // Both gold lines overhang the stone, the low one by 0.1 m at each end and 5 cm on
            // each face, the high one by 0.15 m and 7.5 cm, so they read as projecting bands.
            parts.Pieces += Piece(PropKit.Block(root, "CorniceGoldLow",
                new Vector3(0f, backTop + 0.02f, backZ - 0.7f),
                new Vector3(2f * standHalf + 0.8f, 0.14f, 1.5f), gold, 0f, false));
            parts.Pieces += Piece(PropKit.Block(root, "CorniceGoldHigh",
                new Vector3(0f, corniceTop + 0.8f, backZ - 0.7f),
                new Vector3(2f * standHalf + 0.9f, 0.12f, 1.55f), gold, 0f, false));
            // The base's foot at 12.71 meets the upper gold line's top; the crest crystal above it
            // is centred 0.59 m higher.
            parts.Pieces += Piece(PropKit.Turned(root, "CrestBase",
                MeshKit.Lathe(new[] { new Vector2(0f, 0f), new Vector2(0.9f, 0f),
                    new Vector2(0.7f, 0.25f), new Vector2(0.45f, 0.45f), new Vector2(0f, 0.45f) },
                    24, 0.5f, "UCA_Lathe"), gold,
                new Vector3(0f, corniceTop + 0.86f, backZ - 0.7f), false));
            parts.Crystals.Add(Crystal(root, "CrestCrystal",
                new Vector3(0f, corniceTop + 1.45f, backZ - 0.7f), 0.5f, 1.6f, parts));
            PropKit.PointLight(root, "CrestLight",
                new Vector3(0f, corniceTop + 2.4f, backZ - 2.5f), Gold, 1.1f, 14f);

            return root;
        }

        /// <summary>
        /// Where the stand's title lettering sits, above the frame.
        /// </summary>
        public static Vector3 TitleCentre(float size) =>
            new Vector3(0f, 11.85f, (float)HubLayout.StandBackZ(size) - 1.42f);

        /// <summary>Centre of the screen face on the given side of the stand.</summary>
        public static Vector3 ScreenCentre(int side, float size) =>
            new Vector3(
                (float)HubLayout.ScreenCentreX(side), (float)HubLayout.ScreenCentreY, (float)HubLayout.StandBackZ(size) - ScreenInset);

        /// <summary>
        /// The far corner: a round practice dais with a gold rim and a rune
        /// ring, and a gold-framed sign flanked by crystal-topped columns.
        /// Returns the corner's root; <paramref name="screenCentre"/> receives
        /// the sign face's centre.
        /// </summary>
        public static Transform BuildDummyCorner(
            Transform hubRoot, Vector3 hubOrigin, float size, StandParts parts, out Vector3 screenCentre)
        {
            // Unlike the stand, the corner takes its dais from HubLayout.DummySpot and its sign
            // from DummySignCentre, casting their components to float.
            Transform root = Root(hubRoot, "UCA_DummyCorner", hubOrigin);
            var dark = DungeonMaterials.Dark;
            var gold = DungeonMaterials.WarmGold;
            Vec3 dummy = HubLayout.DummySpot(size);
            var corner = new Vector3((float)dummy.X, 0f, (float)dummy.Z);

            // Practice dais: a turned disc with a gold rim and a rune ring decal.
            parts.Pieces += Piece(PropKit.Turned(root, "Dais",
                MeshKit.Cylinder(2.6f, 0.2f, 40), dark, corner, true));
            // The rim ring covers radii 2.55 to 2.7 and stands 0.24 m high.
            parts.Pieces += Piece(PropKit.Turned(root, "DaisRim",
                MeshKit.Lathe(new[] { new Vector2(2.55f, 0f), new Vector2(2.7f, 0f),
                    new Vector2(2.7f, 0.24f), new Vector2(2.55f, 0.24f) }, 40, 0.5f,
                    "UCA_Lathe"), gold, corner, false));
            // The rune decal floats at 0.22, tinted gold at half alpha.
            parts.Pieces += Piece(PropKit.Decal(root, "DaisRunes", MeshKit.FlatQuad(4.6f),
                DungeonMaterials.RuneCircle, new Color(Gold.r, Gold.g, Gold.b, 0.5f),
                corner + Vector3.up * 0.22f, Quaternion.identity));

            // Sign: a dark back panel inside a gold frame.
            Vec3 signCentre = HubLayout.DummySignCentre(size);
            var sign = new Vector3((float)signCentre.X, (float)signCentre.Y, (float)signCentre.Z);
            const float signWidth = 7.2f;
            const float signHeight = 3.4f;
            // The back panel measures 7.8 × 4.0 and spans sign.z − 0.4 to sign.z − 0.1, behind the
            // frame.
            parts.Pieces += Piece(PropKit.Block(root, "SignBack",
                sign + new Vector3(0f, 0f, -0.25f),
                new Vector3(signWidth + SlabDepth, signHeight + SlabDepth, 0.3f),
                dark, 0f, false));
            // Frame bars 0.25 m deep centred here span sign.z − 0.005 to sign.z + 0.245, in front
            // of the back panel; the strip, light and returned centre all lie further along +z.
            float facePlane = sign.z + 0.12f;
            // Top and bottom bars cover 1.7 to 2.0 m from the centre, and the sides cover 3.6 to
            // 3.9, so the frame's outer edge is flush with the 7.8 × 4.0 back panel.
            parts.Pieces += Piece(PropKit.Block(root, "SignTop",
                new Vector3(0f, sign.y + signHeight / 2f + 0.15f, facePlane), new Vector3(signWidth + SlabDepth, 0.3f, 0.25f),
                gold, 0f, false));
            parts.Pieces += Piece(PropKit.Block(root, "SignBottom",
                new Vector3(0f, sign.y - signHeight / 2f - 0.15f, facePlane), new Vector3(signWidth + SlabDepth, 0.3f, 0.25f),
                gold, 0f, false));
            foreach (int side in new[] { -1, 1 })
            {
                parts.Pieces += Piece(PropKit.Block(root, "SignSide",
                    new Vector3(side * (signWidth / 2f + 0.15f), sign.y, facePlane),
                    new Vector3(0.3f, signHeight + SlabDepth, 0.25f), gold, 0f, false));

                // Slim columns beside the sign, each topped by a crystal.
                float tipY = sign.y + signHeight / 2f + 0.3f + 0.4f;
                // tipY is 2.4 m above the sign centre. The pillars stand on the ground at x ±4.25
                // (3.6 + 0.3 + 0.35), 0.1 m behind the sign centre.
                var pillar = new Vector3(side * (signWidth / 2f + 0.3f + FrameDepth), 0f, sign.z - 0.1f);
                // The 0.45 scale narrows the radii and the foot and capital mouldings, but the
                // shaft still reaches the full tipY.
                parts.Pieces += Piece(PropKit.Turned(root, "SignColumn",
                    Column(tipY, 0.45f), dark, pillar, true));
                // The crystal is centred 0.15 m above the column top.
                parts.Crystals.Add(Crystal(root, "SignCrystal",
                    pillar + Vector3.up * (tipY + 0.15f), 0.22f, SlabDepth, parts));
            }
            // Spans 1.70 to 1.64 m below centre, so its underside rests on the bottom bar's inner
            // edge; it sits 2.5 cm in front of the frame's face at sign.z + 0.245.
            parts.Strips.Add(Strip(root, "SignStrip",
                new Vector3(0f, sign.y - signHeight / 2f + 0.03f, facePlane + 0.15f),
                new Vector3(signWidth, 0.06f, 0.04f)));
            PropKit.PointLight(root, "DummyLight",
                new Vector3(0f, sign.y + 0.5f, sign.z + 4f), new Color(1f, 0.75f, 0.5f), 1.2f, 14f);
            // The sign centre moved 2 cm forward, which lies in front of the back panel and behind
            // the frame bars' front face.
            screenCentre = sign + new Vector3(0f, 0f, 0.02f);
            return root;
        }

        /// <summary>
        /// Every fixture group is parented under hubRoot and moved to hubOrigin before any piece is
        /// added to it.
        /// </summary>
        private static Transform Root(Transform hubRoot, string name, Vector3 hubOrigin)
        {
            Transform root = PropKit.Group(hubRoot, name);
            root.position = hubOrigin;
            return root;
        }

        /// <summary>
        /// Counts 1 only for a live Unity object; a null or destroyed result adds nothing to
        /// Pieces.
        /// </summary>
        private static int Piece(GameObject go) => go ? 1 : 0;
        private static int Piece(Renderer r) => r ? 1 : 0;

        /// <summary>
        /// Every strip is a glowing box in Gold at 0.85 alpha; it returns the renderer so callers
        /// can collect it.
        /// </summary>
        private static Renderer Strip(Transform parent, string name, Vector3 position, Vector3 size) =>
            PropKit.Glowing(parent, name, MeshKit.Box(size, 0.25f),
                new Color(Gold.r, Gold.g, Gold.b, 0.85f), position);

        /// <summary>
        /// Wraps a six-sided glowing crystal mesh in its own group at position, with the mesh at
        /// the group's origin, so moving the returned transform carries the whole crystal. It adds
        /// one to Pieces itself, whatever PropKit returns.
        /// </summary>
        private static Transform Crystal(
            Transform parent, string name, Vector3 position, float radius, float height,
            StandParts parts)
        {
            Transform t = PropKit.Group(parent, name, position);
            PropKit.Glowing(t, "Glow", MeshKit.Crystal(radius, height, 6),
                new Color(1f, 0.85f, 0.5f, 0.92f), Vector3.zero);
            parts.Pieces++;
            return t;
        }

        /// <summary>
        /// The lathe profile is a list of (radius, height) points. It runs from the axis at the
        /// foot, out across a plinth moulding, in to the shaft, up, out to the capital and back to
        /// the axis at the top. Scale shrinks the radii and the moulding heights but never the
        /// total height. At scale 1 the shaft radius is 0.72 and the capital 1.0; at 0.45 they are
        /// 0.324 and 0.45.
        /// </summary>
        private static Mesh Column(float height, float scale = 1f)
        {
            float shaftRadius = 0.72f * scale;
            float capitalRadius = 1f * scale;
            return MeshKit.Lathe(new[] {
                new Vector2(0f, 0f), new Vector2(capitalRadius, 0f),
                new Vector2(capitalRadius, 7f / 20f * scale),
                new Vector2(shaftRadius + 0.08f * scale, 10f / 20f * scale),
                new Vector2(shaftRadius, 14f / 20f * scale), new Vector2(shaftRadius, height - 16f / 20f * scale),
                new Vector2(shaftRadius + 0.13f * scale, height - SlabDepth * scale),
                new Vector2(capitalRadius, height - 6f / 20f * scale),
                new Vector2(capitalRadius, height), new Vector2(0f, height),
            }, 24, 0.5f, "UCA_Lathe");
        }

        /// <summary>
        /// An open profile with no points on the axis, so the result is a sleeve 0.3 m tall around
        /// height y, bulging out 8 cm over its middle 0.2 m. With radius 0.74 on a 0.72 shaft, it
        /// stands 2 cm off the column's surface.
        /// </summary>
        private static Mesh Band(float radius, float y)
        {
            float rim = 0.08f; // 8 cm
            return MeshKit.Lathe(new[] {
                new Vector2(radius, y - 0.15f),
                new Vector2(radius + rim, y - 0.1f), new Vector2(radius + rim, y + 0.1f),
                new Vector2(radius, y + 0.15f)
            }, 24, 0.5f, "UCA_Lathe");
        }
    }
}
