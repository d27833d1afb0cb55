using System;
using System.Collections.Immutable;
using System.Linq;
using Octopus.Core.ExecutionsV2.Infrastructure.Cloners;
using Octopus.Core.Model.Cloning.DeepCloners;
using Octopus.Core.Packages;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.Extensibility.EqualityComparers;

namespace CalvaDor.ExecutionsV2.Model.Planning;

// This is a generated file, do NOT edit it!
// It is generated from the {Infrastructure}.Generator project


/// <summary>
/// Provides an <see cref="IEquatable{T}"/> implementation for the <see cref="PackageMementoItem"/> class
/// with 'deep equality as opt-in' support.
/// </summary>
public partial class PackageMementoItem : IEquatable<PackageMementoItem>
{
    /// <summary>
    /// Checks for equality between this instance and the specified <see cref="PackageMementoItem"/> instance (shallow comparison only)
    /// </summary>
    /// <param name="other">The <see cref="PackageMementoItem"/> to compare to</param>
    /// <returns><c>true</c> if the values match; otherwise <c>false</c></returns>
    public virtual bool Equals(
        PackageMementoItem? other)
    {
        if (other is null)
        {
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        if (Id != other.Id)
        {
            return false;
        }

        if (!Equals(PackageIdentity,
                other.PackageIdentity))
        {
            return false;
        }

        if (!Equals(StoredPackage,
                other.StoredPackage))
        {
            return false;
        }

        return true;
    }


    /// <inheritdoc/>
    public override bool Equals(
        object? obj) => Equals(obj as PackageMementoItem);


    /// <inheritdoc/>
    public override int GetHashCode()
    {
        var hashCode = new HashCode();
        if (Id is not null)
        {
            hashCode.Add(Id);
        }

        if (PackageIdentity is not null)
        {
            hashCode.Add(PackageIdentity);
        }

        if (StoredPackage is not null)
        {
            hashCode.Add(StoredPackage);
        }

        return hashCode.ToHashCode();
    }
}
