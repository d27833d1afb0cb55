/*
 * Describes a package by id, version, full path, hash, size and file extension, with deep cloning
 * and value equality. Constructors set every property, and the setters are private after that.
 * DeepClone copies the strings and size as they are and clones the version through
 * VersionDeepCloner. Equals and GetHashCode use the same six values and route the version through
 * VersionEqualityComparer, so packages whose versions that comparer treats as equal compare and
 * hash alike.
 */
using System;
using Octopus.Core.Model.Cloning.DeepCloners;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;
using CalvaDor.Extensibility.EqualityComparers;
using Octopus.Versioning;

namespace CalvaDor.ExecutionsV2.Model.Planning
{
    [GenerateIDeepCloneable]
    [GenerateIEquatable]
    public partial class StoredPackage : IDeepCloneable<StoredPackage>, IEquatable<StoredPackage>
    {
        public StoredPackage(string packageId, IVersion version, string fullPath, string hash, long size, string fileExtension)
        {
            PackageId = packageId;
            Version = version;
            FullPath = fullPath;
            Hash = hash;
            Size = size;
            FileExtension = fileExtension;
        }

        public string PackageId { get; private set; }

        [DeepCloner<VersionDeepCloner, IVersion>]
        [EqualityComparer<VersionEqualityComparer, IVersion>]
        public IVersion Version { get; private set; }
        public string FullPath { get; private set; }
        public string Hash { get; private set; }
        public long Size { get; private set; }
        public string FileExtension { get; private set; }

        /// <summary>
        /// Copy constructor behind DeepClone. A null version stays null instead of being passed to
        /// the cloner.
        /// </summary>
        protected StoredPackage(StoredPackage source)
        {
            PackageId = source.PackageId;
            Version = source.Version != null ? VersionDeepCloner.DeepClone(source.Version) : default;
            FullPath = source.FullPath;
            Hash = source.Hash;
            Size = source.Size;
            FileExtension = source.FileExtension;
        }

        /// <summary>
        /// Virtual so a derived type can return a copy of its own kind.
        /// </summary>
        public virtual StoredPackage DeepClone()
        {
            return new StoredPackage(this);
        }

        /// <summary>
        /// Checks null and reference identity first, then each field in turn, stopping at the first
        /// difference. The string fields are compared ordinally and case-sensitively.
        /// </summary>
        public virtual bool Equals(StoredPackage? other)
        {
            if (other == null)
                return false;

            if (ReferenceEquals(this, other))
                return true;

            if (PackageId != other.PackageId)
                return false;

            if (!VersionEqualityComparer.Equals(Version, other.Version))
                return false;

            if (FullPath != other.FullPath)
                return false;

            if (Hash != other.Hash)
                return false;

            if (Size != other.Size)
                return false;

            if (FileExtension != other.FileExtension)
                return false;

            return true;
        }

        /// <summary>
        /// A null or non-StoredPackage argument becomes null through the as cast, and the typed
        /// Equals then returns false.
        /// </summary>
        public override bool Equals(object? obj)
        {
            return Equals(obj as StoredPackage);
        }

        /// <summary>
        /// Null fields are skipped rather than added, matching Equals, where two nulls count as
        /// equal. Size is always included, and the version contributes the comparer's hash so that
        /// equal versions give equal hashes.
        /// </summary>
        public override int GetHashCode()
        {
            var hashCode = new System.HashCode();
            if (PackageId != null)
                hashCode.Add(PackageId);
            if (Version != null)
                hashCode.Add(VersionEqualityComparer.GetHashCode(Version));
            if (FullPath != null)
                hashCode.Add(FullPath);
            if (Hash != null)
                hashCode.Add(Hash);
            hashCode.Add(Size);
            if (FileExtension != null)
                hashCode.Add(FileExtension);
            return hashCode.ToHashCode();
        }
    }
}
