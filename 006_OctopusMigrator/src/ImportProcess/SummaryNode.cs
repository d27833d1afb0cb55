/*
 * Keeps an immutable tree of counts where each node's accumulator totals everything recorded at or
 * below it along a path of T keys. Increment and With walk the path recursively and return a new
 * node at each level while reusing untouched sibling subtrees, so callers must keep the returned
 * root. CountOf reads a count back, ToStringRecursive prints the tree, and Equals, IsEquivalentTo
 * and Combine compare or merge two trees child by child.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Octopus.Migrator.ImportProcess
{
    public class SummaryNode<T> : IEquatable<SummaryNode<T>>
    {
        readonly Dictionary<T, SummaryNode<T>> children;
        readonly int accumulator;

        public SummaryNode(int count = 0, Dictionary<T, SummaryNode<T>> children = null)
        {
            accumulator = count;
            this.children = children ?? new Dictionary<T, SummaryNode<T>>();
            PaddingWidth = 50;
        }

        public int PaddingWidth { get; set; }

        /// <summary>
        /// Adds one at this node and at each node along keys, creating missing children. Example:
        /// an empty root after Increment("a","b") and then Increment("a") has root 2, a 2 and a/b
        /// 1.
        /// </summary>
        public SummaryNode<T> Increment(IEnumerable<T> keys)
        {
            var key = keys.FirstOrDefault();
            if (key == null)
                return new SummaryNode<T>(accumulator + 1, children: children);

            SummaryNode<T> child;
            if (!children.TryGetValue(key, out child))
                child = new SummaryNode<T>();
            child = child.Increment(keys.Skip(1));

            // Builds a new dictionary instead of changing this one, so earlier trees that share
            // these nodes keep their counts.
            var newChildren = children.Where(c => !c.Key.Equals(key))
                .Concat(new[] { new KeyValuePair<T, SummaryNode<T>>(key, child) })
                .ToDictionary(k => k.Key, k => k.Value);
            return new SummaryNode<T>(accumulator + 1, children: newChildren);
        }

        public SummaryNode<T> Increment(params T[] keys)
        {
            return Increment(keys.AsEnumerable());
        }

        /// <summary>
        /// Sets count on a new leaf at the end of keys and adds it to every ancestor, so
        /// With(5,"a","b") on an empty root gives root 5, a 5 and a/b 5.
        /// </summary>
        public SummaryNode<T> With(int count, IEnumerable<T> keys)
        {
            var key = keys.FirstOrDefault();
            if (key == null)
                return new SummaryNode<T>(count);

            SummaryNode<T> child;
            // An existing intermediate child is reused and grows by count, but an existing final
            // key throws, so a leaf count is never set twice.
            if (!children.TryGetValue(key, out child))
                child = new SummaryNode<T>();
            else if (keys.Count() == 1)
                throw new Exception($"Already have a With clause for '{key}'");

            child = child.With(count, keys.Skip(1));

            var newChildren = children.Where(c => !c.Key.Equals(key))
                .Concat(new[] { new KeyValuePair<T, SummaryNode<T>>(key, child) })
                .ToDictionary(k => k.Key, k => k.Value);
            return new SummaryNode<T>(accumulator + count, children: newChildren);
        }

        public SummaryNode<T> With(int count, params T[] keys)
        {
            return With(count, keys.AsEnumerable());
        }

        /// <summary>
        /// An empty or null path returns this node's count and a missing step returns 0, so after
        /// Increment("a","b"), CountOf("a") is 1 and CountOf("a","x") is 0.
        /// </summary>
        public int CountOf(IEnumerable<T> keys)
        {
            if (keys == null || !keys.Any())
                return accumulator;

            SummaryNode<T> found;
            if (!children.TryGetValue(keys.First(), out found))
                return 0;

            return found.CountOf(keys.Skip(1));
        }

        public int CountOf(params T[] keys)
        {
            return CountOf(keys.AsEnumerable());
        }

        public int CountOf(T key)
        {
            return CountOf(new[] { key });
        }

        public override string ToString()
        {
            return ToStringRecursive(0);
        }

        /// <summary>
        /// Prints each child in key order as indent spaces, then the key padded with dots to
        /// PaddingWidth minus indent, then its count, adding two spaces per level. The first skip
        /// levels are walked without printing. At the default width, child a with count 2 prints as
        /// "  a" plus dots filling 50 characters, then 2.
        /// </summary>
        public string ToStringRecursive(int skip, int limit = 100, int indent = 2)
        {
            if (limit == 0)
                return "";

            if (skip > 0)
                return string.Join("", children.OrderBy(c => c.Key)
                    .Select(c => c.Value.ToStringRecursive(skip - 1, limit, indent + 2)));

            return string.Join("", children.OrderBy(c => c.Key)
                .Select(c =>
                    new string(' ', indent) + c.Key.ToString().PadRight(PaddingWidth - indent, '.') +
                    c.Value.accumulator + Environment.NewLine +
                    c.Value.ToStringRecursive(skip - 1, limit, indent + 2)));
        }

        /// <summary>
        /// Two nodes are equal when their counts match and their children, sorted by key, pair up
        /// with equal keys and equal subtrees. PaddingWidth is ignored.
        /// </summary>
        public bool Equals(SummaryNode<T> other)
        {
            if (accumulator != other.accumulator)
                return false;

            if (children.Count != other.children.Count)
                return false;

            if (children.Count == 0)
                return true;

            return children.OrderBy(a => a.Key)
                .Zip(other.children.OrderBy(a => a.Key), (a, b) => (a.Key.Equals(b.Key)) && (a.Value.Equals(b.Value)))
                .All(a => a);
        }

        /// <summary>
        /// Compare the counts in this summary node to another, disregarding any tree nodes
        /// that match the counts. This allows comparison between fanned out imports that
        /// filtered out items due to oldest project/dates and the test expectation.
        /// </summary>
        internal bool IsEquivalentTo(SummaryNode<T> other)
        {
            if (accumulator != other.accumulator)
                return false;

            // Now recurse, but only valued nodes
            var thisChildren = children.Where(c => c.Value.accumulator != 0).ToList();
            var thatChildren = other.children.Where(c => c.Value.accumulator != 0).ToList();

            // Only match zero counts where the other has at least the existence of the key
            if (children.Any(childA =>
                childA.Value.accumulator == 0 &&
                thatChildren.Exists(child => child.Key.Equals(childA.Key))) ||
                thatChildren.Any(childA =>
                    childA.Value.accumulator == 0 &&
                    children.ToList().Exists(child => child.Key.Equals(childA.Key))))
            {
                return false;
            }

            // If either side has no non-zero children, matching totals are enough, so a node of
            // count 3 with no children is equivalent to any node of count 3.
            if (!thisChildren.Any() || !thatChildren.Any())
                return true;

            if (thisChildren.Count() != thatChildren.Count)
                return false;

            return thisChildren.OrderBy(a => a.Key)
                .Zip(thatChildren.OrderBy(a => a.Key),
                    (a, b) => (a.Key.Equals(b.Key)) && (a.Value.IsEquivalentTo(b.Value)))
                .All(a => a);
        }

        /// <summary>
        /// Sums counts path by path into a new tree, so {a:2} combined with {a:1, b:4} gives a 3
        /// and b 4. A subtree found on only one side is combined with an empty node, which copies
        /// it, so the result shares no nodes with either input.
        /// </summary>
        public SummaryNode<T> Combine(SummaryNode<T> other)
        {
            var combined = new SummaryNode<T>(accumulator + other.accumulator);

            foreach (var child in children)
            {
                // FirstOrDefault gives a pair with a null Value when other lacks the key, which
                // selects the copy-with-empty-node branch.
                var otherChild = other.children.FirstOrDefault(c => c.Key.Equals(child.Key));
                combined.children.Add(child.Key, otherChild.Value == null ? child.Value.Combine(new SummaryNode<T>()) : child.Value.Combine(otherChild.Value));
            }

            foreach (var otherChild in other.children.Where(oc => !children.ContainsKey(oc.Key)))
                combined.children.Add(otherChild.Key, otherChild.Value.Combine(new SummaryNode<T>()));

            return combined;
        }
    }
}
