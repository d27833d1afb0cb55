using System;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Octopus.Core.ExecutionsV2.Infrastructure.Cloners;
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Core.Model.Cloning.DeepCloners;
using Octopus.Core.Packages;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;
using CalvaDor.Extensibility.EqualityComparers;
using Octopus.Variables;

namespace CalvaDor.ExecutionsV2.Model.Planning;

// This is a generated file, do NOT edit it!
// It is generated from the {Infrastructure}.Generator project


/// <summary>
/// Provides an <see cref="IEquatable{T}"/> implementation for the <see cref="DeploymentState"/> class
/// with 'deep equality as opt-in' support.
/// </summary>
public partial class DeploymentState : IEquatable<DeploymentState>
{
    /// <summary>
    /// Checks for equality between this instance and the specified <see cref="DeploymentState"/> instance (shallow comparison only)
    /// </summary>
    /// <param name="other">The <see cref="DeploymentState"/> to compare to</param>
    /// <returns><c>true</c> if the values match; otherwise <c>false</c></returns>
    public virtual bool Equals(
        DeploymentState? other)
    {
        if (other is null)
        {
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        if (IsInitialized != other.IsInitialized)
        {
            return false;
        }

        if (FailureEncountered != other.FailureEncountered)
        {
            return false;
        }

        if (!EquatableHelpers.EnumerablesEqual(PlannedSteps,
                other.PlannedSteps))
        {
            return false;
        }

        if (!EquatableHelpers.EnumerablesEqual(CurrentSteps,
                other.CurrentSteps))
        {
            return false;
        }

        if (!Equals(AcquiredPackages,
                other.AcquiredPackages))
        {
            return false;
        }

        if (!Equals(AcquiredGitResources,
                other.AcquiredGitResources))
        {
            return false;
        }

        if (!EquatableHelpers.EnumerablesEqual(RetentionProcessing,
                other.RetentionProcessing))
        {
            return false;
        }

        if (IsRetentionStepPlanned != other.IsRetentionStepPlanned)
        {
            return false;
        }

        if (!EquatableHelpers.EnumerablesEqual(OfflineArtifactTargetIds,
                other.OfflineArtifactTargetIds))
        {
            return false;
        }

        if (IsOfflineArtifactStepPlanned != other.IsOfflineArtifactStepPlanned)
        {
            return false;
        }

        return true;
    }


    /// <inheritdoc/>
    public override bool Equals(
        object? obj) => Equals(obj as DeploymentState);


    /// <inheritdoc/>
    public override int GetHashCode()
    {
        var hashCode = new HashCode();
        hashCode.Add(IsInitialized);
        hashCode.Add(FailureEncountered);

        if (PlannedSteps is not null)
        {
            foreach (var step in PlannedSteps)
            {
                if (step is not null)
                {
                    hashCode.Add(step);
                }
            }
        }

        if (CurrentSteps is not null)
        {
            foreach (var step in CurrentSteps)
            {
                if (step is not null)
                {
                    hashCode.Add(step);
                }
            }
        }

        if (AcquiredPackages is not null)
        {
            hashCode.Add(AcquiredPackages);
        }

        if (AcquiredGitResources is not null)
        {
            hashCode.Add(AcquiredGitResources);
        }

        if (RetentionProcessing is not null)
        {
            foreach (var processing in RetentionProcessing)
            {
                if (processing is not null)
                {
                    hashCode.Add(processing);
                }
            }
        }

        hashCode.Add(IsRetentionStepPlanned);

        if (OfflineArtifactTargetIds is not null)
        {
            foreach (var targetId in OfflineArtifactTargetIds)
            {
                if (targetId is not null)
                {
                    hashCode.Add(targetId);
                }
            }
        }

        hashCode.Add(IsOfflineArtifactStepPlanned);
        return hashCode.ToHashCode();
    }
}
