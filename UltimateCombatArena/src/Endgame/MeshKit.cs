/*
 * Builds the procedural meshes of the ceremony hall, the trophies and the hub stand: surfaces of
 * revolution from a (radius, height) profile, and cylinders, frustums, crystals, arches, boxes and
 * flat quads. Every mesh is new, carries positions, normals, texture coordinates and triangles,
 * and sits in the caller's local space: turned shapes stand on their origin and revolve about the
 * y axis, boxes, crystals and quads are centred on it, and an arch springs from it. A shared
 * builder winds each triangle clockwise as seen from the side its normals point to, which is the
 * engine's front face, so the normals alone decide which side of a surface is drawn.
 */
using System.Collections.Generic;
using UnityEngine;

namespace UltimateCombatArena.Endgame
{
    /// <summary>
    /// Procedural meshes. Angles around the y axis follow the hall's bearing convention: 0 points
    /// along +z and 90 along +x. Texture coordinates of the solid shapes are in metres times a
    /// density, so a texture keeps its size across parts of different size; the two quads carry
    /// their texture exactly once, as decals need.
    /// </summary>
    internal static class MeshKit
    {
        /// <summary>
        /// Cosine of 40°: where two neighbouring profile segments of a lathe turn by less than
        /// this, their shared ring is shaded smooth; a sharper turn keeps a hard edge.
        /// </summary>
        private const float SmoothCos = 0.766f;

        /// <summary>
        /// Revolves a profile of (radius, height) points about the y axis. The profile is used as
        /// given: it is not closed unless its last point repeats its first, and a point on the
        /// axis closes a cap. Walking the profile, the outside of the surface lies to the right
        /// in the (radius, height) plane: outward along the foot, up the side and inward across
        /// the top faces out of a solid; a profile running from the axis outward and downward
        /// faces down, like the vault seen from the hall.
        /// </summary>
        /// <param name="segments">Divisions around the axis.</param>
        /// <param name="uvScale">Texture repeats per metre, around the axis and along the profile.</param>
        /// <param name="prefix">Start of the mesh's name; the segment count is appended.</param>
        public static Mesh Lathe(Vector2[] profile, int segments = 24, float uvScale = 1f, string prefix = "UCA_Lathe")
        {
            segments = Mathf.Max(3, segments);
            var b = new Builder();

            // One outward normal per profile segment, in the (radius, height) plane; a segment
            // of no length (a repeated point) gets none and is skipped below.
            int count = profile.Length - 1;
            var normals = new Vector2[Mathf.Max(0, count)];
            var valid = new bool[normals.Length];
            for (int k = 0; k < count; k++)
            {
                Vector2 d = profile[k + 1] - profile[k];
                float length = d.magnitude;
                valid[k] = length > 1e-6f;
                if (valid[k])
                {
                    normals[k] = new Vector2(d.y, -d.x) / length;
                }
            }

            float along = 0f;
            for (int k = 0; k < count; k++)
            {
                if (!valid[k])
                {
                    continue;
                }
                Vector2 a = profile[k], c = profile[k + 1];
                Vector2 na = JointNormal(normals, valid, k - 1, k), nc = JointNormal(normals, valid, k + 1, k);
                // Around the axis the texture runs in metres on the segment's mean radius, so
                // its density is right on the band and the seam column closes the ring.
                float circumference = 2f * Mathf.PI * (a.x + c.x) / 2f * uvScale;
                float length = Vector2.Distance(a, c);
                int first = b.Count;
                for (int j = 0; j <= segments; j++)
                {
                    float t = (float)j / segments;
                    float angle = t * 2f * Mathf.PI;
                    var dir = new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle));
                    b.Add(dir * a.x + Vector3.up * a.y, dir * na.x + Vector3.up * na.y, new Vector2(t * circumference, along * uvScale));
                    b.Add(dir * c.x + Vector3.up * c.y, dir * nc.x + Vector3.up * nc.y, new Vector2(t * circumference, (along + length) * uvScale));
                }
                for (int j = 0; j < segments; j++)
                {
                    int i = first + 2 * j;
                    b.Quad(i, i + 2, i + 3, i + 1);
                }
                along += length;
            }
            return b.ToMesh(prefix + "_" + segments);
        }

        /// <summary>
        /// The normal segment <paramref name="own"/> uses at the point it shares with segment
        /// <paramref name="other"/>: averaged when the two meet at a shallow angle, its own
        /// otherwise, and its own at the profile's ends.
        /// </summary>
        private static Vector2 JointNormal(Vector2[] normals, bool[] valid, int other, int own)
        {
            if (other < 0 || other >= normals.Length || !valid[other]
                || Vector2.Dot(normals[other], normals[own]) < SmoothCos)
            {
                return normals[own];
            }
            return (normals[other] + normals[own]).normalized;
        }

        /// <summary>A closed cylinder standing on its origin, from y = 0 to y = height.</summary>
        public static Mesh Cylinder(float radius, float height, int segments)
            => Stump(radius, radius, height, segments, "UCA_Cylinder");

        /// <summary>
        /// A closed cone stump standing on its origin: bottomRadius at y = 0, topRadius at
        /// y = height. A top radius near zero makes a spike.
        /// </summary>
        public static Mesh Frustum(float bottomRadius, float topRadius, float height, int segments)
            => Stump(bottomRadius, topRadius, height, segments, "UCA_Frustum");

        /// <summary>Both caps and the side, turned from a four-point profile at one repeat per metre.</summary>
        private static Mesh Stump(float bottomRadius, float topRadius, float height, int segments, string name)
            => Lathe(new[]
            {
                new Vector2(0f, 0f), new Vector2(bottomRadius, 0f),
                new Vector2(topRadius, height), new Vector2(0f, height),
            }, segments, 1f, name);

        /// <summary>
        /// A flat-shaded double pyramid centred on its origin: the points are height / 2 above
        /// and below it, the girdle of <paramref name="sides"/> corners lies at y = 0 on
        /// <paramref name="radius"/>, its first corner on +z.
        /// </summary>
        public static Mesh Crystal(float radius, float height, int sides)
        {
            sides = Mathf.Max(3, sides);
            var b = new Builder();
            var top = new Vector3(0f, height / 2f, 0f);
            var bottom = new Vector3(0f, -height / 2f, 0f);
            for (int j = 0; j < sides; j++)
            {
                float a0 = 2f * Mathf.PI * j / sides, a1 = 2f * Mathf.PI * (j + 1) / sides;
                var p0 = new Vector3(Mathf.Sin(a0), 0f, Mathf.Cos(a0)) * radius;
                var p1 = new Vector3(Mathf.Sin(a1), 0f, Mathf.Cos(a1)) * radius;
                float u0 = (float)j / sides, u1 = (float)(j + 1) / sides;
                Facet(b, p0, p1, top, new Vector2(u0, 0.5f), new Vector2(u1, 0.5f), new Vector2((u0 + u1) / 2f, 1f));
                Facet(b, p0, p1, bottom, new Vector2(u0, 0.5f), new Vector2(u1, 0.5f), new Vector2((u0 + u1) / 2f, 0f));
            }
            return b.ToMesh("UCA_Crystal_" + sides);
        }

        /// <summary>
        /// One triangle of a solid around the origin, with its own vertices and a face normal
        /// turned away from the origin.
        /// </summary>
        private static void Facet(Builder b, Vector3 p0, Vector3 p1, Vector3 p2, Vector2 uv0, Vector2 uv1, Vector2 uv2)
        {
            Vector3 n = Vector3.Cross(p1 - p0, p2 - p0).normalized;
            if (Vector3.Dot(n, p0 + p1 + p2) < 0f)
            {
                n = -n;
            }
            int i = b.Count;
            b.Add(p0, n, uv0);
            b.Add(p1, n, uv1);
            b.Add(p2, n, uv2);
            b.Triangle(i, i + 1, i + 2);
        }

        /// <summary>
        /// A round arch in the xy plane, <paramref name="depth"/> thick along z and centred on
        /// z = 0. Its origin is the springing line's centre: the half ring between the two radii
        /// rises from y = 0 over the top, and below it the two jambs, between the same radii on
        /// either side, reach down <paramref name="height"/> to the floor. Placing the arch at
        /// y = height therefore stands it on the ground.
        /// </summary>
        /// <param name="segments">Divisions of the half ring.</param>
        public static Mesh Arch(float inner, float outer, float depth, float height, int segments = 12)
        {
            segments = Mathf.Max(2, segments);
            // Stations along the arch, foot of the right jamb to foot of the left one: each has a
            // point on the inner and the outer edge and the direction out of the ring there. At
            // the springing points that direction is horizontal, so the jamb faces below carry
            // the same normals and join the curve smoothly.
            var inners = new List<Vector3>();
            var outers = new List<Vector3>();
            var dirs = new List<Vector3>();
            void Station(Vector3 dir, bool foot)
            {
                dirs.Add(dir);
                inners.Add(foot ? new Vector3(dir.x * inner, -height, 0f) : dir * inner);
                outers.Add(foot ? new Vector3(dir.x * outer, -height, 0f) : dir * outer);
            }
            bool jambs = height > 0f;
            if (jambs)
            {
                Station(Vector3.right, true);
            }
            for (int k = 0; k <= segments; k++)
            {
                float a = Mathf.PI * k / segments;
                Station(new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f), false);
            }
            if (jambs)
            {
                Station(Vector3.left, true);
            }
            int n = dirs.Count;

            var b = new Builder();
            var front = new Vector3(0f, 0f, -depth / 2f);
            var back = new Vector3(0f, 0f, depth / 2f);
            // Front and back faces: the band between the two edges.
            foreach (var z in new[] { front, back })
            {
                Vector3 normal = z.z < 0f ? Vector3.back : Vector3.forward;
                int first = b.Count;
                for (int s = 0; s < n; s++)
                {
                    b.Add(inners[s] + z, normal, new Vector2(inners[s].x, inners[s].y));
                    b.Add(outers[s] + z, normal, new Vector2(outers[s].x, outers[s].y));
                }
                for (int s = 0; s < n - 1; s++)
                {
                    int i = first + 2 * s;
                    b.Quad(i, i + 1, i + 3, i + 2);
                }
            }
            // The soffit faces into the opening, the back of the ring away from it.
            Sweep(b, inners, dirs, -1f, front, back);
            Sweep(b, outers, dirs, 1f, front, back);
            // The undersides of the jamb feet.
            if (jambs)
            {
                foreach (int s in new[] { 0, n - 1 })
                {
                    int i = b.Count;
                    b.Add(inners[s] + front, Vector3.down, new Vector2(inners[s].x, front.z));
                    b.Add(outers[s] + front, Vector3.down, new Vector2(outers[s].x, front.z));
                    b.Add(outers[s] + back, Vector3.down, new Vector2(outers[s].x, back.z));
                    b.Add(inners[s] + back, Vector3.down, new Vector2(inners[s].x, back.z));
                    b.Quad(i, i + 1, i + 2, i + 3);
                }
            }
            return b.ToMesh("UCA_Arch_" + segments);
        }

        /// <summary>
        /// Extrudes an edge of the arch from the front face to the back one, shaded smooth with
        /// each station's direction times <paramref name="side"/>.
        /// </summary>
        private static void Sweep(Builder b, List<Vector3> points, List<Vector3> dirs, float side, Vector3 front, Vector3 back)
        {
            int first = b.Count;
            float along = 0f;
            for (int s = 0; s < points.Count; s++)
            {
                if (s > 0)
                {
                    along += Vector3.Distance(points[s - 1], points[s]);
                }
                b.Add(points[s] + front, dirs[s] * side, new Vector2(front.z, along));
                b.Add(points[s] + back, dirs[s] * side, new Vector2(back.z, along));
            }
            for (int s = 0; s < points.Count - 1; s++)
            {
                int i = first + 2 * s;
                b.Quad(i, i + 1, i + 3, i + 2);
            }
        }

        /// <summary>
        /// A box of the given size centred on its origin, each face with its own vertices.
        /// </summary>
        /// <param name="uvScale">Texture repeats per metre on every face.</param>
        public static Mesh Box(Vector3 size, float uvScale)
        {
            var b = new Builder();
            Vector3 h = size / 2f;
            // Each face: its normal and the two axes that span it.
            var faces = new[]
            {
                (Vector3.right, Vector3.forward, Vector3.up), (Vector3.left, Vector3.forward, Vector3.up),
                (Vector3.up, Vector3.right, Vector3.forward), (Vector3.down, Vector3.right, Vector3.forward),
                (Vector3.forward, Vector3.right, Vector3.up), (Vector3.back, Vector3.right, Vector3.up),
            };
            foreach (var (normal, u, v) in faces)
            {
                Vector3 centre = Vector3.Scale(normal, h);
                float hu = Vector3.Dot(h, u), hv = Vector3.Dot(h, v);
                int i = b.Count;
                foreach (var (su, sv) in new[] { (-1f, -1f), (1f, -1f), (1f, 1f), (-1f, 1f) })
                {
                    b.Add(centre + u * (su * hu) + v * (sv * hv), normal,
                        new Vector2((su + 1f) * hu * uvScale, (sv + 1f) * hv * uvScale));
                }
                b.Quad(i, i + 1, i + 2, i + 3);
            }
            return b.ToMesh("UCA_Box");
        }

        /// <summary>
        /// A square lying in the xz plane, centred on its origin and facing up; the texture
        /// covers it once, u along +x and v along +z, so it reads unmirrored from above.
        /// </summary>
        public static Mesh FlatQuad(float size)
        {
            var b = new Builder();
            float h = size / 2f;
            b.Add(new Vector3(-h, 0f, -h), Vector3.up, new Vector2(0f, 0f));
            b.Add(new Vector3(h, 0f, -h), Vector3.up, new Vector2(1f, 0f));
            b.Add(new Vector3(h, 0f, h), Vector3.up, new Vector2(1f, 1f));
            b.Add(new Vector3(-h, 0f, h), Vector3.up, new Vector2(0f, 1f));
            b.Quad(0, 1, 2, 3);
            return b.ToMesh("UCA_FlatQuad");
        }

        /// <summary>
        /// An upright rectangle in the xy plane, centred on its origin and facing -z, toward a
        /// viewer looking along +z; the texture covers it once, u along +x and v along +y.
        /// </summary>
        public static Mesh WallQuad(float width, float height)
        {
            var b = new Builder();
            float w = width / 2f, h = height / 2f;
            b.Add(new Vector3(-w, -h, 0f), Vector3.back, new Vector2(0f, 0f));
            b.Add(new Vector3(w, -h, 0f), Vector3.back, new Vector2(1f, 0f));
            b.Add(new Vector3(w, h, 0f), Vector3.back, new Vector2(1f, 1f));
            b.Add(new Vector3(-w, h, 0f), Vector3.back, new Vector2(0f, 1f));
            b.Quad(0, 1, 2, 3);
            return b.ToMesh("UCA_WallQuad");
        }

        /// <summary>
        /// Collects vertices and triangles. Each triangle is wound so that, seen from the side
        /// its vertices' normals point to, it runs clockwise, and triangles of no area (on the
        /// axis of a lathe) are dropped.
        /// </summary>
        private sealed class Builder
        {
            private readonly List<Vector3> _positions = new List<Vector3>();
            private readonly List<Vector3> _normals = new List<Vector3>();
            private readonly List<Vector2> _uv = new List<Vector2>();
            private readonly List<int> _triangles = new List<int>();

            public int Count => _positions.Count;

            public void Add(Vector3 position, Vector3 normal, Vector2 uv)
            {
                _positions.Add(position);
                _normals.Add(normal);
                _uv.Add(uv);
            }

            /// <summary>Four vertices in order around the quad, either way round.</summary>
            public void Quad(int a, int b, int c, int d)
            {
                Triangle(a, b, c);
                Triangle(a, c, d);
            }

            public void Triangle(int a, int b, int c)
            {
                Vector3 face = Vector3.Cross(_positions[b] - _positions[a], _positions[c] - _positions[a]);
                if (face.sqrMagnitude < 1e-18f)
                {
                    return;
                }
                // The engine's front face is clockwise, which makes Cross(b - a, c - a) point
                // toward the viewer; a triangle facing against its normals is turned round.
                if (Vector3.Dot(face, _normals[a] + _normals[b] + _normals[c]) < 0f)
                {
                    (b, c) = (c, b);
                }
                _triangles.Add(a);
                _triangles.Add(b);
                _triangles.Add(c);
            }

            public Mesh ToMesh(string name)
            {
                var mesh = new Mesh { name = name };
                mesh.vertices = _positions.ToArray();
                mesh.normals = _normals.ToArray();
                mesh.uv = _uv.ToArray();
                mesh.triangles = _triangles.ToArray();
                mesh.RecalculateBounds();
                return mesh;
            }
        }
    }
}
