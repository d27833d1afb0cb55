/*
 * Computes, for every group, the set of all its direct and indirect parent group ids. Rebuild maps
 * groups to nodes keyed by id, links parents and children by walking each group's ChildGroups
 * depth-first while rejecting cycles, then widens each node's parents to cover every ancestor, and
 * finally stores one GroupLineage per group. The steps must run in that order, because flattening
 * relies on the links that assembly creates.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Octopus.Core.Model
{
    public class GroupAncestry
    {
        public static string SingletonId = "groupancestry/global";

        public string Id { get; set; }

        /// <summary>
        /// Null until Rebuild is first called.
        /// </summary>
        public IList<GroupLineage> Lineages { get; private set; }

        public void Rebuild(IList<Group> allGroups)
        {
            // ToDictionary throws if two groups share an Id.
            var nodeDictionary = MapToNodes(allGroups);

            AssembleTree(nodeDictionary);
            FlattenParents(nodeDictionary);

            Lineages = TraceLineage(nodeDictionary);
        }

        private void FlattenParents(Dictionary<string, Node> nodeDictionary)
        {
            var flattened = new HashSet<Node>();
            foreach (var node in nodeDictionary.Values)
            {
                FlattenParents(node, flattened);
            }
        }

        /// <summary>
        /// Memoised depth-first walk up the parents: each parent is flattened first, so its Parents
        /// set already holds all its ancestors, which are then copied into the child. For C whose
        /// parent is B, whose parent is A, C ends with parents B and A.
        /// </summary>
        private void FlattenParents(Node child, HashSet<Node> flattened)
        {
            if (flattened.Contains(child)) { return; }

            flattened.Add(child);
            // ToList snapshots the parents because the loop adds to child.Parents while iterating.
            foreach (var parent in child.Parents.ToList())
            {
                FlattenParents(parent, flattened);
                foreach (var grandparent in parent.Parents)
                {
                    child.Parents.Add(grandparent);
                }
            }
        }

        private static List<GroupLineage> TraceLineage(Dictionary<string, Node> nodeDictionary)
        {
            return nodeDictionary.Values
                .Select(node => new { node, parents = node.Parents.Select(p => p.Group.Id) })
                .Select(b => new GroupLineage(b.node.Group.Id, b.parents.Distinct().ToArray()))
                .ToList();
        }

        static void AssembleTree(Dictionary<string, Node> nodeDictionary)
        {
            var visited = new HashSet<Node>();

            foreach (var node in nodeDictionary.Values)
            {
                AssembleTreeRecursive(node, nodeDictionary, new HashSet<Node>(), visited);
            }
        }

        /// <summary>
        /// The stack holds only the nodes on the current path, so meeting one of them again means a
        /// cycle. Skippable holds every node already expanded, so shared descendants are linked but
        /// not walked twice.
        /// </summary>
        private static void AssembleTreeRecursive(Node parent, IDictionary<string, Node> dictionary, ISet<Node> stack, ISet<Node> skippable)
        {
            stack.Add(parent);
            skippable.Add(parent);

            Node child;
            foreach (var childGroupId in parent.Group.ChildGroups)
            {
                // Child ids with no matching group are ignored.
                if (!dictionary.TryGetValue(childGroupId, out child)) { continue; }

                if (stack.Contains(child))
                {
                    throw new InvalidOperationException(string.Format("The group '{0}' appeared previously, which indicates there must be a cyclic dependency in the group tree.", child.Group.Id));
                }

                child.Parents.Add(parent);
                parent.Children.Add(child);

                if (!skippable.Contains(child))
                {
                    AssembleTreeRecursive(child, dictionary, stack, skippable);
                }
            }

            // Removing the node on the way out lets a sibling branch reach it again without a
            // false cycle report.
            stack.Remove(parent);
        }

        static Dictionary<string, Node> MapToNodes(IEnumerable<Group> groups)
        {
            return groups.Select(item => new Node(item)).ToDictionary(n => n.Group.Id, n => n);
        }

        class Node
        {
            public readonly Group Group;
            public readonly HashSet<Node> Parents;
            public readonly HashSet<Node> Children;

            public Node(Group group)
            {
                Group = group;
                Parents = new HashSet<Node>();
                Children = new HashSet<Node>();
            }

            public override string ToString()
            {
                return Group.Id;
            }
        }
    }

    public class GroupLineage
    {
        public GroupLineage(string groupId, string[] parents)
        {
            GroupId = groupId;
            DirectAndIndirectParentGroupIds = parents;
        }

        public string GroupId { get; private set; }

        public string[] DirectAndIndirectParentGroupIds { get; private set; }
    }
}
