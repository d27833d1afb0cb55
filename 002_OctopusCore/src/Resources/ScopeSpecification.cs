/*
 * Holds a read-only set of scope fields, each mapped to a non-empty ScopeValue, and ranks how
 * specific that set is. The constructors drop null or empty values, so every stored entry takes
 * part in scoping. Rank sums a fixed weight for each field that is present and caches the total on
 * the first call. Equality and hashing depend only on the entries, and ToString renders them as an
 * AND of OR-groups. To change a specification, Builder copies it into a ScopeSpecificationBuilder,
 * whose Build sends the entries back through the filtering constructor.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Newtonsoft.Json;

namespace Octopus.Core.Resources
{
    [DebuggerDisplay("{ToString()}")]
    public class ScopeSpecification : IReadOnlyDictionary<ScopeField, ScopeValue>, IEquatable<ScopeSpecification>
    {
        readonly Dictionary<ScopeField, ScopeValue> items;
        /// <summary>
        /// Cached result of Rank, null until the first call; entries are only added in
        /// constructors, so the cached total stays valid.
        /// </summary>
        int? rank;

        public ScopeSpecification()
        {
            items = new Dictionary<ScopeField, ScopeValue>();
        }

        public ScopeSpecification(ScopeField field, ScopeValue value)
            : this()
        {
            // A null value gives null > 0, which is false, so null and empty values are both
            // skipped and leave an empty specification.
            if (value?.Count > 0)
                items.Add(field, value);
        }

        [JsonConstructor]
        public ScopeSpecification(Dictionary<ScopeField, ScopeValue> from)
            : this()
        {
            // Applies the same filter as the single-field constructor to each entry of the
            // incoming dictionary.
            foreach (var i in from)
            {
                if (i.Value?.Count > 0)
                    items.Add(i.Key, i.Value);
            }
        }

        public int Count => items.Count;
        public IEnumerable<ScopeField> Keys => items.Keys;
        public IEnumerable<ScopeValue> Values => items.Values;

        public int Rank()
        {
            if (rank == null)
            {
                // Weights are powers of ten, so each field outweighs all less specific fields
                // combined: Action through Project together reach only 11112112, below User's
                // 100000000. User plus Environment gives 100000000 + 100 = 100000100, and Tenant
                // plus TenantTag gives 1001 + 1000 = 2001.
                var result = 0;
                //the weight of each scope parameter has to be less than Private plus the previous ones
                result += Score(ScopeField.Private, 1000000000);

                result += Score(ScopeField.User, 100000000);
                result += Score(ScopeField.Action, 10000000);
                result += Score(ScopeField.Machine, 1000000);
                result += Score(ScopeField.TargetRole, 100000);
                result += Score(ScopeField.Role, 10000);
                //This represents Tenant & TenantTag
                //This has to be scored higher than Environment & Channel as this is a much more specific scope definition of a Tenant pattern match
                result += Score(ScopeField.Tenant, 1001);
                result += Score(ScopeField.TenantTag, 1000);

                result += Score(ScopeField.Environment, 100);
                result += Score(ScopeField.Channel, 10);

                result += Score(ScopeField.Project, 1);
                rank = result;
            }

            return rank.Value;
        }

        private int Score(ScopeField field, int value) => IsScopedTo(field) ? value : 0;

        public bool IsScopedTo(ScopeField field)
        {
            // ContainsKey is checked first because the indexer throws for a missing key.
            return ContainsKey(field) && this[field].Count > 0;
        }

        public bool IsUser()
        {
            if (ContainsKey(ScopeField.User))
            {
                // A missing User field gives false; otherwise any value equal to "true" under a
                // case-insensitive current-culture comparison makes this true.
                return this[ScopeField.User].Any(v => "true".Equals(v, StringComparison.CurrentCultureIgnoreCase));
            }

            return false;
        }

        public bool Equals(ScopeSpecification other)
        {
            if (other == null)
                return false;

            // Equal key counts plus every key of this being found in other means both key sets
            // match; each value is then compared with ScopeValue's own Equals.
            if (this.items.Keys.Count != other.items.Keys.Count)
                return false;

            if (this.items.Keys.Any(k => !other.items.ContainsKey(k)))
                return false;

            foreach (var key in this.items.Keys)
            {
                if (!this.items[key].Equals(other.items[key]))
                    return false;
            }

            return true;
        }

        public override int GetHashCode()
        {
            // XORs only the key hashes, so the result does not depend on dictionary order, and
            // specifications equal under Equals share key sets and therefore hashes.
            var hash = 0;
            foreach (var key in items.Keys)
                hash ^= key.GetHashCode();
            return hash;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public IEnumerator<KeyValuePair<ScopeField, ScopeValue>> GetEnumerator()
            => items.GetEnumerator();

        /// <summary>
        /// For example, Environment with values a and b plus Role with value c renders as
        /// "Environment = (a || b) &amp;&amp; Role = (c)".
        /// </summary>
        public override string ToString()
            => string.Join(" && ", this.Select(p => p.Key + " = (" + string.Join(" || ", p.Value) + ")"));

        /// <summary>
        /// Adding or replacing fields in the returned builder leaves this specification unchanged,
        /// because Build creates a new one.
        /// </summary>
        public ScopeSpecificationBuilder Builder()
            => new ScopeSpecificationBuilder(this);

        public bool ContainsKey(ScopeField key) => items.ContainsKey(key);
        public bool TryGetValue(ScopeField key, out ScopeValue value) => items.TryGetValue(key, out value);
        public ScopeValue this[ScopeField key] => items[key];

    }
}
