using System;
using System.Collections.Immutable;
using System.Linq;
using Octopus.Core.ExecutionsV2.Infrastructure.Cloners;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;

namespace CalvaDor.ExecutionsV2.Model.Planning;

// This is a generated file, do NOT edit it!
// It is generated from the {Infrastructure}.Generator project


/// <summary>
/// Provides an <see cref="IEquatable{T}"/> implementation for the <see cref="PackageAcquisitionInformation"/> class
/// with 'deep equality as opt-in' support.
/// </summary>
public partial class PackageAcquisitionInformation : IEquatable<PackageAcquisitionInformation>
{
    /// <summary>
    /// Checks for equality between this instance and the specified <see cref="PackageAcquisitionInformation"/> instance (shallow comparison only)
    /// </summary>
    /// <param name="other">The <see cref="PackageAcquisitionInformation"/> to compare to</param>
    /// <returns><c>true</c> if the values match; otherwise <c>false</c></returns>
    public virtual bool Equals(
        PackageAcquisitionInformation? other)
    {
        if (other is null)
        {
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        if (ReferenceId != other.ReferenceId)
        {
            return false;
        }

        if (!EquatableHelpers.ReadOnlyDictionariesEqual(AcquisitionInformation,
                other.AcquisitionInformation))
        {
            return false;
        }

        return true;
    }


    /// <inheritdoc/>
    public override bool Equals(
        object? obj) => Equals(obj as PackageAcquisitionInformation);


    /// <inheritdoc/>
    public override int GetHashCode()
    {
        var hashCode = new HashCode();
        if (ReferenceId is not null)
        {
            hashCode.Add(ReferenceId);
        }

        if (AcquisitionInformation is not null)
        {
            var entriesHash = 0;
            foreach (var entry in AcquisitionInformation)
            {
                entriesHash ^= HashCode.Combine(entry.Key, entry.Value);
            }

            hashCode.Add(entriesHash);
        }

        return hashCode.ToHashCode();
    }
}
