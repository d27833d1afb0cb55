/*
 * A named group of projects with its own set of environments and a retention policy id. IsDefault
 * is computed from whether Id matches DefaultId, and JsonIgnore keeps it out of serialization.
 */
using Raven.Imports.Newtonsoft.Json;

namespace Octopus.Core.Model
{
    public class ProjectGroup
    {
        public static readonly string DefaultId = "ProjectGroups-Default";

        public ProjectGroup(string name)
        {
            Name = name;
            Environments = new DocumentReferenceCollection();
        }

        public string Id { get; protected set; }

        public string Name { get; set; }

        public DocumentReferenceCollection Environments { get; private set; }

        public string RetentionPolicyId { get; set; }

        [JsonIgnore]
        public bool IsDefault { get { return (this.Id == DefaultId); } }
    }
}
