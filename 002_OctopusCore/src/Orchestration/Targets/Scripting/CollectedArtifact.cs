/*
 * Records an artifact collected by a script, with a name and path fixed at construction and a
 * settable length. The partial class is marked with GenerateIDeepCloneable and GenerateIEquatable.
 */
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;
using CalvaDor.Extensibility.HostServices.Web;

namespace Octopus.Core.Orchestration.Targets.Scripting
{
    [GenerateIDeepCloneable]
    [GenerateIEquatable]
    public partial class CollectedArtifact
    {
        public CollectedArtifact(string name, string path)
        {
            Name = name;
            Path = path;
        }

        public string Name { get; }
        public string Path { get; }
        /// <summary>
        /// Length is the only mutable member, so it can be filled in after the artifact is
        /// constructed.
        /// </summary>
        public long Length { get; set; }
    }
}
