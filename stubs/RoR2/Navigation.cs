/*
 * Stand-in for the game, holding only what the plug-in calls.
 * Navigation: node groups and the links between their nodes, node graphs, the path-finding
 * agent handle and the local navigator that steers a body. No paths are searched here; the
 * local navigator steers straight at its target.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using RoR2.Navigation;
using UnityEngine;

namespace RoR2.Navigation
{
    /// <summary>A path-finding system that agents belong to.</summary>
    public abstract class BroadNavigationSystem
    {
        /// <summary>A handle to one path-finding agent of a system.</summary>
        public struct Agent
        {
            public static readonly Agent invalid = default;

            public BroadNavigationSystem system { get; private set; }

            public bool enabled { get; set; }

            public Vector3? currentPosition { get; set; }

            public Vector3? goalPosition { get; set; }

            /// <summary>With no system the agent never has a next node.</summary>
            public AgentOutput output => default;

            public void ConfigureFromBody(CharacterBody body)
            {
            }
        }

        /// <summary>What an agent computed.</summary>
        public struct AgentOutput
        {
            public Vector3? nextPosition;
        }
    }

    /// <summary>Kinds of node.</summary>
    [System.Flags]
    public enum NodeFlags
    {
    }

    /// <summary>One navigation node and its links to others.</summary>
    public class MapNode : MonoBehaviour
    {
        private const float MaxLinkDistance = 20f;

        public NodeFlags flags;
        public RoR2.HullMask forbiddenHulls;
        public List<Link> links = new List<Link>();

        /// <summary>Links this node to every other node within reach that it can see.</summary>
        public void BuildLinks(ReadOnlyCollection<MapNode> nodes, MapNodeGroup.GraphType graphType)
        {
            links = new List<Link>();
            float reach = graphType == MapNodeGroup.GraphType.Air ? MaxLinkDistance * 2f : MaxLinkDistance;
            foreach (MapNode other in nodes)
            {
                if (other == this || !other)
                {
                    continue;
                }
                float distance = Vector3.Distance(transform.position, other.transform.position);
                if (distance <= reach && TestLineOfSight(other))
                {
                    links.Add(new Link { nodeB = other, distanceScore = distance, hullMask = -1, jumpHullMask = 0, minJumpHeight = 0f, gateName = string.Empty });
                }
            }
        }

        public bool TestLineOfSight(MapNode other)
        {
            Vector3 up = Vector3.up;
            return !Physics.Linecast(transform.position + up, other.transform.position + up, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>A one-way link to another node.</summary>
        public struct Link
        {
            public MapNode nodeB;
            public float distanceScore;
            public float minJumpHeight;
            public int hullMask;
            public int jumpHullMask;
            public string gateName;
        }
    }

    /// <summary>A group of nodes being built.</summary>
    public class MapNodeGroup : MonoBehaviour
    {
        public GraphType graphType;

        /// <summary>Adds a child object with a node at the given world position.</summary>
        public GameObject AddNode(Vector3 position)
        {
            GameObject node = new GameObject("MapNode");
            node.transform.SetParent(transform, false);
            node.transform.position = position;
            node.AddComponent<MapNode>();
            return node;
        }

        /// <summary>Which graph a group feeds.</summary>
        public enum GraphType
        {
            Ground,
            Air
        }
    }

    /// <summary>A baked navigation graph.</summary>
    public class NodeGraph : ScriptableObject
    {
        private List<MapNode> nodes = new List<MapNode>();
        private List<SerializableBitArray> lineOfSight = new List<SerializableBitArray>();

        public void SetNodes(ReadOnlyCollection<MapNode> mapNodes, ReadOnlyCollection<SerializableBitArray> lineOfSightMasks)
        {
            nodes = new List<MapNode>(mapNodes);
            lineOfSight = new List<SerializableBitArray>(lineOfSightMasks);
        }
    }
}

namespace RoR2
{
    /// <summary>Steers a body toward a target position, straight ahead on the ground plane.</summary>
    public class LocalNavigator
    {
        public bool allowWalkOffCliff = true;
        public Vector3 targetPosition;

        private CharacterBody body;

        public Vector3 moveVector { get; set; }

        public bool wasObstructedLastUpdate { get; set; }

        public void SetBody(CharacterBody newBody)
        {
            body = newBody;
        }

        public void Update(float deltaTime)
        {
            if (!body)
            {
                moveVector = Vector3.zero;
                return;
            }
            Vector3 move = targetPosition - body.footPosition;
            move.y = 0f;
            moveVector = move.sqrMagnitude > 0.0001f ? move.normalized : Vector3.zero;
            wasObstructedLastUpdate = false;
        }

        /// <summary>Decides whether a path step needs a jump; with no path there is none.</summary>
        public static void ModifyInputsForJumpIfNeccessary(ref ModifyInputsForJumpIfNeccessaryArgs args)
        {
            if (!args.pathAgentOutput.nextPosition.HasValue)
            {
                args.isInJump = false;
                args.jumpLockedMoveVector = null;
            }
        }

        /// <summary>Inputs and outputs of the jump check.</summary>
        public struct ModifyInputsForJumpIfNeccessaryArgs
        {
            public Transform bodyTransform;
            public CharacterBody characterBody;
            public CharacterMotor characterMotor;
            public bool isInJump;
            public Vector3? jumpLockedMoveVector;
            public LocalNavigator localNavigator;
            public BroadNavigationSystem.AgentOutput pathAgentOutput;
            public bool pressJump;
        }
    }
}
