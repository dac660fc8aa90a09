/*
 * Builds RoR2 ground and air navigation graphs for the floating arenas and swaps them into the
 * current scene. For each group, the template yields local node positions, which are copied once
 * per arena origin into temporary MapNodeGroup holders. Links and line of sight are computed only
 * for the first copy and reused by the rest. Assemble then concatenates every group's copies into
 * one node list with a block-diagonal visibility matrix, and Install writes both graphs into
 * SceneInfo through reflection. The report counts nodes and links per arena for the first group
 * only.
 */
using RoR2;
using RoR2.Navigation;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using UltimateCombatArena.Core.Arenas;
using UnityEngine;
using Log = UltimateCombatArena.Diagnostics.Log;

namespace UltimateCombatArena.Arenas.Navigation
{
    /// <summary>
    /// One kind of arena to bake navigation for, with every arena it must cover. Lengths are metres
    /// and positions are world space; the sizes differ per template (the hub is 46 m, the standard 80 m).
    /// </summary>
    sealed class NavigationGroup
    {
        /// <summary>
        /// Origins is kept by reference, not copied. Each entry becomes one full copy of the
        /// template's node set, and the list must not be empty, since BakeBlock reads the first
        /// copy.
        /// </summary>
        public NavigationGroup(ArenaTemplate template, IReadOnlyList<UnityEngine.Vector3> origins)
        {
            Template = template;
            Origins = origins;
        }

        public ArenaTemplate Template { get; }
        public IReadOnlyList<UnityEngine.Vector3> Origins { get; }
    }

    /// <summary>What a bake produced, counted per arena.</summary>
    sealed class NavigationBuildReport
    {
        public int Arenas { get; set; }
        /// <summary>
        /// The per-arena counts describe the first group only, while Arenas sums the origins of
        /// every group.
        /// </summary>
        public int GroundNodesPerArena { get; set; }
        public int GroundLinksPerArena { get; set; }
        public int AirNodesPerArena { get; set; }
        public int AirLinksPerArena { get; set; }
        public long Milliseconds { get; set; }
        public bool Installed { get; set; }

        public override string ToString()
            => Arenas + " arenas, ground " + GroundNodesPerArena + " nodes/" + GroundLinksPerArena +
               " links, air " + AirNodesPerArena + " nodes/" + AirLinksPerArena + " links per arena, " +
               Milliseconds + " ms, installed: " + Installed;
    }

    /// <summary>
    /// Bakes a new ground and a new air navigation graph covering every arena and installs them
    /// on the scene in place of SceneInfo's ground and air graphs, so monsters can path on the
    /// floating platforms. Links and line of sight are computed once per template and copied to
    /// every other arena of that template.
    /// </summary>
    static class ArenaNavigationBuilder
    {
        /// <summary>Node grid spacing and edge margins, in metres.</summary>
        public const double GroundSpacing = 5;
        /// <summary>
        /// Node counts grow with the inverse square of the spacing and line-of-sight tests with its
        /// fourth power; e.g. halving GroundSpacing to 2.5 gives about four times the nodes and
        /// sixteen times the tests.
        /// </summary>
        public const double GroundMargin = 1.5;
        public const double AirSpacing = 10;
        public const double AirMargin = 2.5;
        /// <summary>Heights of the two air node levels.</summary>
        public static readonly double[] AirHeights = { 6, 14 };
        /// <summary>
        /// Raises every ground node 0.25 m above the position the template gives for it.
        /// </summary>
        const float GroundNodeLift = 0.25f;

        /// <summary>Bakes and installs navigation for the arenas of one template.</summary>
        public static NavigationBuildReport BuildAndInstall(ArenaTemplate template, IReadOnlyList<UnityEngine.Vector3> origins)
            => BuildAndInstall(new[] { new NavigationGroup(template, origins) });

        /// <summary>
        /// Bakes and installs one ground and one air graph covering every group.
        /// </summary>
        public static NavigationBuildReport BuildAndInstall(IReadOnlyList<NavigationGroup> groups)
        {
            var timer = Stopwatch.StartNew();
            // The grid origin changes between sizes; re-sync every collider transform before baking
            // so every query sees the current geometry.
            Physics.SyncTransforms();

            var groundBlocks = new List<Block>();
            var airBlocks = new List<Block>();
            // Temporary holder for both MapNodeGroups, destroyed in finally whether the bake
            // succeeds or throws.
            var root = new GameObject("UCA_NavBake");
            try
            {
                var groundGroup = AddGroup(root, MapNodeGroup.GraphType.Ground);
                var airGroup = AddGroup(root, MapNodeGroup.GraphType.Air);

                // There must be at least one group, each with at least one origin, because
                // BakeBlock and the report both index the first entry. groundBlocks[i] and
                // airBlocks[i] always belong to groups[i].
                foreach (var group in groups)
                {
                    // Ground positions are lifted; air positions are used as generated, on the two
                    // AirHeights levels.
                    var localGround = group.Template.GroundNodePositions(GroundSpacing, GroundMargin)
                        .Select(p => ArenaBuilder.ToUnity(p) + Vector3.up * GroundNodeLift).ToList();
                    var localAir = group.Template.AirNodePositions(AirSpacing, AirHeights, AirMargin)
                        .Select(ArenaBuilder.ToUnity).ToList();
                    groundBlocks.Add(BakeBlock(groundGroup, MapNodeGroup.GraphType.Ground, localGround, group.Origins));
                    airBlocks.Add(BakeBlock(airGroup, MapNodeGroup.GraphType.Air, localAir, group.Origins));
                }

                var ground = Assemble(MapNodeGroup.GraphType.Ground, groundBlocks);
                var air = Assemble(MapNodeGroup.GraphType.Air, airBlocks);
                // A failed install does not throw: the report still comes back, with Installed
                // false.
                var installed = Install(ground, air);

                return new NavigationBuildReport
                {
                    Arenas = groups.Sum(g => g.Origins.Count),
                    GroundNodesPerArena = groundBlocks[0].NodesPerArena,
                    GroundLinksPerArena = groundBlocks[0].LinksPerArena,
                    AirNodesPerArena = airBlocks[0].NodesPerArena,
                    AirLinksPerArena = airBlocks[0].LinksPerArena,
                    Milliseconds = timer.ElapsedMilliseconds,
                    Installed = installed
                };
            }
            finally
            {
                // The nodes are data-only once copied out and linked: destroying the runtime holder
                // leaves the node blocks and the freshly made graphs intact.
                UnityEngine.Object.Destroy(root);
            }
        }

        /// <summary>One graph type's baked nodes for one group, with the per-arena line of sight.</summary>
        sealed class Block
        {
            /// <summary>
            /// PerArena[arena][i] is node i of that arena's copy, in the order of the template's
            /// local positions. That shared order lets one Los matrix and one index map serve every
            /// copy.
            /// </summary>
            public Block(List<List<MapNode>> perArena, bool[,] los, int linksPerArena)
            {
                PerArena = perArena;
                Los = los;
                LinksPerArena = linksPerArena;
            }

            public List<List<MapNode>> PerArena { get; }
            public bool[,] Los { get; }
            public int LinksPerArena { get; }
            /// <summary>
            /// Reads the first copy, since every copy has the same count.
            /// </summary>
            public int NodesPerArena => PerArena.Count == 0 ? 0 : PerArena[0].Count;
        }

        /// <summary>Adds a child holder for one node type and returns its group component.</summary>
        static MapNodeGroup AddGroup(GameObject root, MapNodeGroup.GraphType type)
        {
            // Both holders are children of the bake root, so destroying the root removes them
            // together.
            var holder = new GameObject("UCA_NavBake_" + type);
            holder.transform.SetParent(root.transform, false);
            var group = holder.AddComponent<MapNodeGroup>();
            group.graphType = type;
            return group;
        }

        /// <summary>
        /// Places one copy of the node set per origin. Links and line of sight are built once, on
        /// the first copy; every other copy takes the first copy's links, pointed at its own nodes.
        /// This holds because every origin of a group shares one template.
        /// </summary>
        static Block BakeBlock(MapNodeGroup group, MapNodeGroup.GraphType type,
                               List<UnityEngine.Vector3> localPositions, IReadOnlyList<UnityEngine.Vector3> origins)
        {
            var perArena = new List<List<MapNode>>(origins.Count);
            foreach (var origin in origins)
            {
                var arena = new List<MapNode>(localPositions.Count);
                foreach (var local in localPositions)
                {
                    // AddNode gets the world position, origin plus local offset, and the MapNode
                    // is taken from the returned object.
                    var node = group.AddNode(origin + local).GetComponent<MapNode>();
                    arena.Add(node);
                }
                perArena.Add(arena);
            }

            var firstCopy = perArena[0];
            var firstCopyView = firstCopy.AsReadOnly();
            // BuildLinks sees only the first copy's nodes, so every link target lies in that copy,
            // which is why the indexInArena lookup below always finds it.
            foreach (var node in firstCopy)
                node.BuildLinks(firstCopyView, type);

            var indexInArena = new Dictionary<MapNode, int>();
            for (var i = 0; i < firstCopy.Count; i++) indexInArena[firstCopy[i]] = i;
            // Each other copy takes hulls, flags and links from the first-copy node with the same
            // index; a link to first-copy node k is redirected to this copy's node k, with every
            // other link field carried over unchanged.
            for (var arena = 1; arena < perArena.Count; arena++)
            {
                var copy = perArena[arena];
                for (var i = 0; i < firstCopy.Count; i++)
                {
                    var source = firstCopy[i];
                    var target = copy[i];
                    target.forbiddenHulls = source.forbiddenHulls;
                    target.flags = source.flags;
                    target.links = source.links.Select(l => new MapNode.Link
                    {
                        nodeB = copy[indexInArena[l.nodeB]],
                        distanceScore = l.distanceScore,
                        minJumpHeight = l.minJumpHeight,
                        hullMask = l.hullMask,
                        jumpHullMask = l.jumpHullMask,
                        gateName = l.gateName
                    }).ToList();
                }
            }

            // Line of sight is symmetric, so the matrix is per ARENA and shared by every copy,
            // stacked across arenas in one global block at Assemble.
            var nodes = firstCopy.Count;
            // Only pairs above the diagonal are tested and then mirrored, and each node sees
            // itself; e.g. 100 nodes take 4,950 TestLineOfSight calls instead of 10,000.
            var los = new bool[nodes, nodes];
            for (var a = 0; a < nodes; a++)
            {
                los[a, a] = true;
                for (var b = a + 1; b < nodes; b++)
                    los[a, b] = los[b, a] = firstCopy[a].TestLineOfSight(firstCopy[b]);
            }

            // Counts the first copy's links; every copy has the same number.
            return new Block(perArena, los, firstCopy.Sum(node => node.links.Count));
        }

        /// <summary>
        /// Assembles the graph from the stacked node blocks and its line of sight matrix. The matrix
        /// is block-diagonal: a node only sees nodes of its own arena.
        /// </summary>
        static NodeGraph Assemble(MapNodeGroup.GraphType type, List<Block> blocks)
        {
            var total = blocks.Sum(b => b.NodesPerArena * b.PerArena.Count);
            var nodes = new List<MapNode>(total);
            var matrix = new List<SerializableBitArray>(total);
            // arenaBase is where the current block's first arena starts in the global node list;
            // arena k of the block starts at arenaBase + k * perArena.
            var arenaBase = 0;
            foreach (var block in blocks)
            {
                var perArena = block.NodesPerArena;
                for (var arena = 0; arena < block.PerArena.Count; arena++)
                {
                    // E.g. a block of 3 arenas of 100 nodes followed by one of 50 gives total 350:
                    // the second arena's rows set only bits 100 to 199, and the 50-node block
                    // starts at 300.
                    var arenaStart = arenaBase + arena * perArena;
                    for (var i = 0; i < perArena; i++)
                    {
                        nodes.Add(block.PerArena[arena][i]);
                        // Each row is total bits long, so the matrix grows with the square of all
                        // nodes across all arenas; bits outside the node's own arena stay false.
                        var row = new SerializableBitArray(total);
                        for (var j = 0; j < perArena; j++)
                            if (block.Los[i, j]) row[arenaStart + j] = true;
                        matrix.Add(row);
                    }
                }

                arenaBase += perArena * block.PerArena.Count;
            }

            // A runtime ScriptableObject; nodes and rows are added in the same order, so row r
            // describes node r.
            var graph = ScriptableObject.CreateInstance<NodeGraph>();
            graph.name = "UCA_" + type + "NodeGraph";
            graph.SetNodes(nodes.AsReadOnly(), matrix.AsReadOnly());
            return graph;
        }

        /// <summary>
        /// Publishes the graphs on the scene by writing the compiler backing fields of SceneInfo's
        /// groundNodes and airNodes properties. True only when both now read back as the new graphs.
        /// </summary>
        static bool Install(NodeGraph ground, NodeGraph air)
        {
            var info = SceneInfo.instance;
            if (!info)
            {
                Log.Error("SceneInfo.instance is missing; navigation graphs could not be installed.");
                return false;
            }

            // A single & rather than && makes both fields get written even if the first lookup
            // fails.
            var installed = SetBacking(info, "groundNodes", ground)
                            & SetBacking(info, "airNodes", air);
            // Reading the public properties back checks that the writes took effect.
            return installed
                   && info.groundNodes == ground
                   && info.airNodes == air;
        }

        /// <summary>
        /// Writes a C# auto-property's compiler backing field. A missing field is reported and
        /// skipped, so the game keeps its stock graph.
        /// </summary>
        static bool SetBacking(SceneInfo info, string property, NodeGraph graph)
        {
            // The name follows the <Name>k__BackingField pattern of auto-properties and is looked
            // up as a private instance field.
            var field = typeof(SceneInfo).GetField("<" + property + ">k__BackingField",
                BindingFlags.NonPublic | BindingFlags.Instance);
            if (field == null)
            {
                Log.Error("SceneInfo." + property + " backing field not found; the game changed.");
                return false;
            }

            // Replaces the scene's graph reference; the previous graph object is not destroyed
            // here.
            field.SetValue(info, graph);
            return true;
        }
    }
}
