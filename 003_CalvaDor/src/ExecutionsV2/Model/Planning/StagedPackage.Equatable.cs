using System;
using System.Collections.Immutable;
using System.Linq;
using Octopus.Core.ExecutionsV2.Infrastructure.Cloners;
using Octopus.Core.Model.Cloning.DeepCloners;
using Octopus.Core.Packages;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;
using CalvaDor.Extensibility.EqualityComparers;
using Octopus.Versioning;

namespace CalvaDor.ExecutionsV2.Model.Planning;

// This is a generated file, do NOT edit it!
// It is generated from the {Infrastructure}.Generator project


/// <summary>
/// Provides an <see cref="IEquatable{T}"/> implementation for the <see cref="StagedPackage"/> class
/// with 'deep equality as opt-in' support.
/// </summary>
public partial class StagedPackage : IEquatable<StagedPackage>
{
    /// <summary>
    /// Checks for equality between this instance and the specified <see cref="StagedPackage"/> instance (shallow comparison only)
    /// </summary>
    /// <param name="other">The <see cref="StagedPackage"/> to compare to</param>
    /// <returns><c>true</c> if the values match; otherwise <c>false</c></returns>
    public virtual bool Equals(
        StagedPackage? other)
    {
        if (other is null)
        {
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        if (PackageId != other.PackageId)
        {
            return false;
        }

        if (!VersionEqualityComparer.Equals(Version,
                other.Version))
        {
            return false;
        }

        if (FullPathOnRemoteMachine != other.FullPathOnRemoteMachine)
        {
            return false;
        }

        if (Hash != other.Hash)
        {
            return false;
        }

        if (Size != other.Size)
        {
            return false;
        }

        return true;
    }


    /// <inheritdoc/>
    public override bool Equals(
        object? obj) => Equals(obj as StagedPackage);


    /// <inheritdoc/>
    public override int GetHashCode()
    {
        var hashCode = new HashCode();
        if (PackageId is not null)
        {
            hashCode.Add(PackageId);
        }

        if (Version is not null)
        {
            hashCode.Add(VersionEqualityComparer.GetHashCode(Version));
        }

        if (FullPathOnRemoteMachine is not null)
        {
            hashCode.Add(FullPathOnRemoteMachine);
        }

        if (Hash is not null)
        {
            hashCode.Add(Hash);
        }

        if (Size is not null)
        {
            hashCode.Add(Size);
        }

        return hashCode.ToHashCode();
    }
}
