/*
 * Records the artifacts a target has acquired for a deployment, split by artifact type. The two
 * concrete subclasses fix ArtifactType to Package or GitResource. The base class holds get-only
 * dictionaries, most of them keyed without regard to case.
 */
using Newtonsoft.Json;
using Octopus.Core.Packages;
using Octopus.Variables;

namespace Octopus.Core.Model.Projects
{
    /// <summary>
    ///     The AcquiredArtifactMap holds objects that relate to artifacts on a <seealso cref="Projects.Deployment"/> that have been acquired by a target.
    /// </summary>
    public class AcquiredPackageMap() : AcquiredArtifactMap(ArtifactType.Package);

    public class AcquiredGitResourceMap() : AcquiredArtifactMap(ArtifactType.GitResource);

    public abstract class AcquiredArtifactMap
    {
        protected AcquiredArtifactMap(ArtifactType artifactType)
        {
            ArtifactType = artifactType;
        }

        public ArtifactType ArtifactType { get; }

        /// <summary>
        /// With Reuse, Json.NET fills this existing get-only dictionary and keeps its
        /// case-insensitive comparer.
        /// </summary>
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Reuse)]
        [Obsolete("Persistance only")]
        public Dictionary<string, StagedPackage> StagedPackages { get; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Keys compare without regard to case, so "Web01" and "web01" select the same set.
        /// </summary>
        public Dictionary<string, HashSet<StagedPackage>> StagedPackagesByMachine { get; } = new(StringComparer.OrdinalIgnoreCase);

        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Reuse)]
        [Obsolete("Persistance only")]
        public Dictionary<string, StoredPackage> ServerPackages { get; } = new(StringComparer.OrdinalIgnoreCase);

        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Reuse)]
        [Obsolete("Persistance only")]
        public Dictionary<string, StagedPackage> ForgottenPackages { get; } = new(StringComparer.OrdinalIgnoreCase);

        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Reuse)]
        [Obsolete("Persistance only")]
        public ICollection<VariableDeclaration> Variables { get; } = new List<VariableDeclaration>();

        /// <summary>
        /// This dictionary uses the default, case-sensitive comparer, unlike the other dictionaries
        /// in this class.
        /// </summary>
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Reuse)]
        [Obsolete("Persistance only")]
        public Dictionary<string, ICollection<PackageAcquisitionInformation>> PackageAcquisitionInformation { get; } = new();
    }

    /// <summary>
    /// Pairs a reference id with a map of acquisition details. The id is fixed at construction, and
    /// the map starts empty.
    /// </summary>
    public class PackageAcquisitionInformation(string referenceId)
    {
        public string ReferenceId { get; } = referenceId;
        public Dictionary<string, string> AcquisitionInformation { get; } = new();
    }
}
