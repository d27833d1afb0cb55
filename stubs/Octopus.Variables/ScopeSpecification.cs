// Stand-in for the Octopus.Variables library (outside code that no registry here serves): written from this program's calls.
using System.Collections;
using System.Diagnostics;
using Newtonsoft.Json;

namespace Octopus.Variables
{
    /// <summary>
    /// Read-only map from scope fields to their values. Empty values are dropped, so a field with
    /// no values neither ranks nor counts in equality.
    /// </summary>
    [DebuggerDisplay("{ToString()}")]
    public class ScopeSpecification : IReadOnlyDictionary<ScopeField, ScopeValue>, IEquatable<ScopeSpecification>
    {
        readonly Dictionary<ScopeField, ScopeValue> items = new();
        int? rank;

        public ScopeSpecification()
        {
        }

        public ScopeSpecification(ScopeField field, ScopeValue? value)
        {
            if (value?.Count > 0)
                items.Add(field, value);
        }

        public ScopeSpecification(ScopeField field, params string[] values) : this(field, new ScopeValue(values))
        {
        }

        [JsonConstructor]
        public ScopeSpecification(IDictionary<ScopeField, ScopeValue> from)
        {
            foreach (var i in from)
                if (i.Value?.Count > 0)
                    items.Add(i.Key, i.Value);
        }

        public int Count => items.Count;
        public IEnumerable<ScopeField> Keys => items.Keys;
        public IEnumerable<ScopeValue> Values => items.Values;

        /// <summary>
        /// Each scoped field adds a weight, so the more specific scope ranks higher: Private, then
        /// User, Action, Machine, TargetRole, Role, Tenant, TenantTag, Environment, Channel, Project.
        /// </summary>
        public int Rank()
        {
            rank ??= Score(ScopeField.Private, 1000000000)
                     + Score(ScopeField.User, 100000000)
                     + Score(ScopeField.Action, 10000000)
                     + Score(ScopeField.Machine, 1000000)
                     + Score(ScopeField.TargetRole, 100000)
                     + Score(ScopeField.Role, 10000)
                     + Score(ScopeField.Tenant, 1001)
                     + Score(ScopeField.TenantTag, 1000)
                     + Score(ScopeField.Environment, 100)
                     + Score(ScopeField.Channel, 10)
                     + Score(ScopeField.Project, 1);
            return rank.Value;
        }

        int Score(ScopeField field, int value) => IsScopedTo(field) ? value : 0;

        public bool IsScopedTo(ScopeField field) => items.TryGetValue(field, out var value) && value.Count > 0;

        /// <summary>True when the User field holds "true".</summary>
        public bool IsUser() => items.TryGetValue(ScopeField.User, out var value) && value.Any(v => "true".Equals(v, StringComparison.OrdinalIgnoreCase));

        public bool Equals(ScopeSpecification? other)
        {
            if (other is null || items.Count != other.items.Count)
                return false;
            foreach (var (key, value) in items)
                if (!other.items.TryGetValue(key, out var otherValue) || !value.Equals(otherValue))
                    return false;
            return true;
        }

        public override bool Equals(object? obj) => obj is ScopeSpecification other && Equals(other);

        public override int GetHashCode() => items.OrderBy(i => i.Key).Aggregate(17, (h, i) => h * 31 + (int)i.Key * 7 + i.Value.GetHashCode());

        public IEnumerator<KeyValuePair<ScopeField, ScopeValue>> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>Fields joined by " &amp;&amp; ", each field's values by " || ".</summary>
        public override string ToString() => string.Join(" && ", items.Select(p => p.Key + " = (" + string.Join(" || ", p.Value) + ")"));

        public ScopeSpecificationBuilder Builder() => new(this);

        public bool ContainsKey(ScopeField key) => items.ContainsKey(key);
        public bool TryGetValue(ScopeField key, out ScopeValue value) => items.TryGetValue(key, out value!);
        public ScopeValue this[ScopeField key] => items[key];
    }
}
