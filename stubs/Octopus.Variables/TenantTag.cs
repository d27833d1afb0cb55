// Stand-in for the Octopus.Variables library (outside code that no registry here serves): written from this program's calls.
using System;
using Newtonsoft.Json;
using Octopus.Data.Model.Cloning;
using Octopus.TinyTypes;

namespace Octopus.Variables
{
    /// <summary>
    /// One tag a tenant can carry, known both by its canonical id ("TagSets-1/Tags-2") and by its
    /// canonical name ("Region/East"); the part before the '/' names the tag set.
    /// </summary>
    public class TenantTag : IDeepCloneable<TenantTag>, IEquatable<TenantTag>
    {
        [JsonConstructor]
        public TenantTag(string canonicalId, string canonicalName)
        {
            CanonicalId = canonicalId;
            CanonicalName = canonicalName;
        }

        public TenantTag(TinyType<string> canonicalId, TinyType<string> canonicalName)
            : this(canonicalId.Value, canonicalName.Value)
        {
        }

        public string CanonicalId { get; }

        public string CanonicalName { get; }

        public override string ToString() => CanonicalName;

        /// <summary>Both names are strings, so a copy shares nothing mutable with this one.</summary>
        public TenantTag DeepClone() => new TenantTag(CanonicalId, CanonicalName);

        /// <summary>Two tags are equal when both their canonical id and canonical name match exactly.</summary>
        public bool Equals(TenantTag? other)
        {
            if (other is null) return false;
            if (ReferenceEquals(this, other)) return true;
            return string.Equals(CanonicalId, other.CanonicalId, StringComparison.Ordinal)
                   && string.Equals(CanonicalName, other.CanonicalName, StringComparison.Ordinal);
        }

        public override bool Equals(object? obj) => Equals(obj as TenantTag);

        public override int GetHashCode() => HashCode.Combine(CanonicalId, CanonicalName);
    }
}
