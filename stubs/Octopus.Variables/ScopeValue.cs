// Stand-in for the Octopus.Variables library (outside code that no registry here serves): written from this program's calls.
using System.Collections;

namespace Octopus.Variables
{
    /// <summary>
    /// The values of one scope field: a set of strings compared case-insensitively, kept in the
    /// order first given. Two values are equal when they hold the same strings.
    /// </summary>
    public class ScopeValue : IReadOnlyCollection<string>, IEquatable<ScopeValue>
    {
        readonly List<string> items = new();
        readonly HashSet<string> set = new(StringComparer.OrdinalIgnoreCase);

        public ScopeValue(IEnumerable<string> values)
        {
            foreach (var value in values)
                if (value != null && set.Add(value))
                    items.Add(value);
        }

        public ScopeValue(params string[] values) : this((IEnumerable<string>)values)
        {
        }

        /// <summary>A single value (an environment id, a process owner id); a missing one stays missing.</summary>
        public static implicit operator ScopeValue?(string? value) => value is null ? null : new ScopeValue(value);

        public int Count => items.Count;
        public bool Contains(string value) => set.Contains(value);
        public bool Overlaps(IEnumerable<string> values) => set.Overlaps(values);

        public IEnumerator<string> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public bool Equals(ScopeValue? other) => other is not null && set.SetEquals(other.set);
        public override bool Equals(object? obj) => obj is ScopeValue other && Equals(other);
        public override int GetHashCode() => items.Select(i => i.ToUpperInvariant()).OrderBy(i => i, StringComparer.Ordinal).Aggregate(17, (h, i) => h * 31 + i.GetHashCode());
        public override string ToString() => string.Join(", ", items);
    }
}
