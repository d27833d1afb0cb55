// Stand-in for the Octopus.Variables library (outside code that no registry here serves): written from this program's calls.
using Newtonsoft.Json;
using Octopus.TinyTypes;

namespace Octopus.Variables
{
    /// <summary>
    /// One tag a tenant can carry, known both by its canonical id ("TagSets-1/Tags-2") and by its
    /// canonical name ("Region/East"); the part before the '/' names the tag set.
    /// </summary>
    public class TenantTag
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
    }
}
