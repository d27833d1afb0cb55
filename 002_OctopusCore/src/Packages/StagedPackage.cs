/*
 * Describes a package placed on a remote machine: its ID, version and full path there. It is
 * immutable, built from JSON through the annotated constructor with a custom version converter,
 * and compared and cloned by value. Versions are compared and hashed through
 * VersionEqualityComparer and cloned through VersionDeepCloner, which keeps Equals, GetHashCode
 * and DeepClone in line with the attributes on the Version property.
 */
using System;
using Newtonsoft.Json;
using Octopus.Core.Model.Cloning.DeepCloners;
using Octopus.Core.RelationalStorage;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;
using CalvaDor.Extensibility.EqualityComparers;
using Octopus.Versioning;

namespace Octopus.Core.Packages
{
    [GenerateIDeepCloneable]
    [GenerateIEquatable]
    public partial class StagedPackage : IVersionedPackage, IDeepCloneable<StagedPackage>, IEquatable<StagedPackage>
    {
        /// <summary>
        /// Json.NET matches constructor parameter names to JSON property names without regard to
        /// case, so renaming a parameter without its property breaks deserialisation.
        /// </summary>
        [JsonConstructor]
        public StagedPackage(string packageId, [JsonConverter(typeof(OctopusVersionConverter), true)] IVersion version, string fullPathOnRemoteMachine)
        {
            FullPathOnRemoteMachine = fullPathOnRemoteMachine;
            PackageId = packageId;
            Version = version;
        }

        public string PackageId { get; }

        [JsonConverter(typeof(OctopusVersionConverter), true)]
        [DeepCloner<VersionDeepCloner, IVersion>]
        [EqualityComparer<VersionEqualityComparer, IVersion>]
        public IVersion Version { get; }

        public string FullPathOnRemoteMachine { get; }

        protected StagedPackage(StagedPackage source)
        {
            PackageId = source.PackageId;
            // A null version stays null; otherwise it is copied through the same cloner named on
            // the property.
            Version = source.Version is not null ? VersionDeepCloner.DeepClone(source.Version) : null;
            FullPathOnRemoteMachine = source.FullPathOnRemoteMachine;
        }

        public virtual StagedPackage DeepClone()
        {
            return new StagedPackage(this);
        }

        public virtual bool Equals(StagedPackage other)
        {
            if (other is null) return false;
            if (ReferenceEquals(this, other)) return true;
            // Plain string == is ordinal and case-sensitive, so "MyLib" and "mylib" are different
            // packages here, and the same holds for the path below.
            if (PackageId != other.PackageId) return false;
            if (!VersionEqualityComparer.Equals(Version, other.Version)) return false;
            if (FullPathOnRemoteMachine != other.FullPathOnRemoteMachine) return false;
            return true;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as StagedPackage);
        }

        public override int GetHashCode()
        {
            var hashCode = new HashCode();
            var packageId = PackageId;
            if (packageId != null) hashCode.Add(packageId);
            var version = Version;
            // Adds the comparer's hash instead of the version's own, so versions equal under
            // VersionEqualityComparer also hash alike.
            if (version != null) hashCode.Add(VersionEqualityComparer.GetHashCode(version));
            var fullPathOnRemoteMachine = FullPathOnRemoteMachine;
            if (fullPathOnRemoteMachine != null) hashCode.Add(fullPathOnRemoteMachine);
            return hashCode.ToHashCode();
        }
    }
}
