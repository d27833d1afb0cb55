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
/// Provides the ability to deep clone <see cref="DeploymentState"/>
/// </summary>
public partial class DeploymentState : IDeepCloneable<DeploymentState>
{
    /// <summary>
    /// Creates a new <see cref="DeploymentState"/> instance which is a deep clone of the
    /// specified <see cref="DeploymentState"/> instance
    /// </summary>
    /// <param name="source">The <see cref="DeploymentState"/> instance to deep clone</param>
    protected DeploymentState(DeploymentState source)
    {
        IsInitialized = source.IsInitialized;
        FailureEncountered = source.FailureEncountered;
        PlannedSteps = source.PlannedSteps != null ? QueueDeepCloner<PlannedStep>.DeepClone(source.PlannedSteps) : null!;
        CurrentSteps = source.CurrentSteps != null ? source.CurrentSteps.Select(x => x.DeepClone()).ToList() : null!;
        AcquiredPackages = source.AcquiredPackages?.DeepClone()!;
        AcquiredGitResources = source.AcquiredGitResources?.DeepClone()!;
        RetentionProcessing = source.RetentionProcessing != null ? source.RetentionProcessing.Select(x => x.DeepClone()).ToList() : null!;
        IsRetentionStepPlanned = source.IsRetentionStepPlanned;
        OfflineArtifactTargetIds = source.OfflineArtifactTargetIds != null ? source.OfflineArtifactTargetIds.ToList() : null!;
        IsOfflineArtifactStepPlanned = source.IsOfflineArtifactStepPlanned;
    }


    /// <summary>
    /// Creates a new <see cref="DeploymentState"/> instance which is a deep clone of this instance
    /// </summary>
    /// <returns>A new instance of <see cref="DeploymentState"/> which is a deep clone of this instance</returns>
    public virtual DeploymentState DeepClone() => new(this);
}
