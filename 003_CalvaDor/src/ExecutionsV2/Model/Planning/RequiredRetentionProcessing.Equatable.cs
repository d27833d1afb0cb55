using System;
using System.Collections.Immutable;
using System.Linq;
using Octopus.Core.ExecutionsV2.Infrastructure.Cloners;
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Core.Model.Cloning.DeepCloners;
using Octopus.Core.Packages;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;

namespace CalvaDor.ExecutionsV2.Model.Planning;

// This is a generated file, do NOT edit it!
// It is generated from the {Infrastructure}.Generator project


/// <summary>
/// Provides an <see cref="IEquatable{T}"/> implementation for the <see cref="RequiredRetentionProcessing"/> class
/// with 'deep equality as opt-in' support.
/// </summary>
public partial class RequiredRetentionProcessing : IEquatable<RequiredRetentionProcessing>
{
    /// <summary>
    /// Checks for equality between this instance and the specified <see cref="RequiredRetentionProcessing"/> instance (shallow comparison only)
    /// </summary>
    /// <param name="other">The <see cref="RequiredRetentionProcessing"/> to compare to</param>
    /// <returns><c>true</c> if the values match; otherwise <c>false</c></returns>
    public virtual bool Equals(
        RequiredRetentionProcessing? other)
    {
        if (other is null)
        {
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        if (MachineId != other.MachineId)
        {
            return false;
        }

        if (!EquatableHelpers.EnumerablesEqual(RetentionTokens,
                other.RetentionTokens))
        {
            return false;
        }

        return true;
    }


    /// <inheritdoc/>
    public override bool Equals(
        object? obj) => Equals(obj as RequiredRetentionProcessing);


    /// <inheritdoc/>
    public override int GetHashCode()
    {
        var hashCode = new HashCode();
        if (MachineId is not null)
        {
            hashCode.Add(MachineId);
        }

        if (RetentionTokens is not null)
        {
            foreach (var token in RetentionTokens)
            {
                if (token is not null)
                {
                    hashCode.Add(token);
                }
            }
        }

        return hashCode.ToHashCode();
    }
}
