using System;
using System.Collections.Generic;
using Octopus.Core.Model.Cloning.DeepCloners;
using Octopus.Core.Packages;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;
using CalvaDor.Extensibility.EqualityComparers;
using Octopus.Versioning;

namespace CalvaDor.ExecutionsV2.Model.Planning
{
    [GenerateIDeepCloneable, GenerateIEquatable]
    public partial class StagedPackage : IVersionedPackage
    {
        /// <summary>
        /// Hash and size are optional because some package sources cannot supply them.
        /// </summary>
        public StagedPackage(string packageId,
            IVersion version,
            string fullPathOnRemoteMachine,
            string? hash = null,
            string? size = null)
        {
            PackageId = packageId;
            Version = version;
            FullPathOnRemoteMachine = fullPathOnRemoteMachine;
            Hash = hash;
            Size = size;
        }

        public string PackageId { get; private set; }

        /// <summary>
        /// Versions are compared and hashed through VersionEqualityComparer rather than reference
        /// equality, so equal versions held in separate instances still match.
        /// </summary>
        [EqualityComparer<VersionEqualityComparer, IVersion>]
        [DeepCloner<VersionDeepCloner, IVersion>]
        public IVersion Version { get; private set; }

        public string FullPathOnRemoteMachine { get; private set; }

        /// <summary>
        /// Hash will typically be the Hash of the archive, or the git committed hash.
        /// For non-archive based sources we don't always have a hash available.
        /// </summary>
        public string? Hash { get; private set; }

        /// <summary>
        /// Size is typically the size of the archive, for non-archive package sources we may not always have a size available.
        /// </summary>
        public string? Size { get; private set; }
    }

    /// <summary>
    /// Matches staged packages on PackageId and Version only. This is looser than the generated
    /// Equals, which also compares path, hash and size, so the same package staged at two paths
    /// counts as one here.
    /// </summary>
    public class StagedPackageComparer : IEqualityComparer<StagedPackage>
    {
        public bool Equals(StagedPackage? x, StagedPackage? y)
        {
            if (ReferenceEquals(x, y))
                return true;
            // Packages of different runtime types are never equal, even with the same id and
            // version.
            if (x!.GetType() != y!.GetType())
                return false;
            return x.PackageId == y.PackageId && x.Version.Equals(y.Version);
        }

        public int GetHashCode(StagedPackage obj)
        {
            // Hashes the same two members that Equals compares, which keeps both consistent.
            return HashCode.Combine(obj.PackageId, obj.Version);
        }
    }
}
