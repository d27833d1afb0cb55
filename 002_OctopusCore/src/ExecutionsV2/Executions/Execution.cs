/*
 * Records the settings of one execution, which is either a deployment or a runbook run, as
 * ExecutionType shows; the extension methods' Match switches on that value. The constructor fills
 * every property, and the private setters keep them from changing outside the class. Equality and
 * deep cloning are generated, and the retention period is copied with RetentionPeriodCloner. The
 * execution carries two ids: ExecutionId is generated fresh for each new instance, while Id is
 * supplied by the caller.
 */
using System;
using System.Collections.Immutable;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments.DebugModeValue;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.ExecutionsV2.Executions;

[GenerateIEquatable, GenerateIDeepCloneable]
public partial class Execution : IExecution, IEquatable<Execution>
{
    /// <summary>
    /// Generated on construction and not taken from the constructor, so two executions built from
    /// the same arguments still get different values here.
    /// </summary>
    public ExecutionId ExecutionId { get; private set; } = new ExecutionId();

    /// <summary>
    /// Stores each argument exactly as given, with no null checks or validation.
    /// </summary>
    public Execution(
        ModellingExecutionId id,
        ExecutionType executionType,
        ExecutionOwnerId executionOwnerId,
        ExecutionSnapshotId executionSnapshotId,
        SpaceId spaceId,
        ProjectId projectId,
        DeploymentEnvironmentId environmentId,
        TenantId tenantId,
        ReferenceCollection skipActions,
        ReferenceCollection specificMachineIds,
        ReferenceCollection excludedMachineIds,
        string deployedById,
        string taskId,
        bool useGuidedFailure,
        bool forcePackageDownload, 
        bool forcePackageRedeployment, 
        bool failTargetDiscovery,
        DebugModeValue debugMode, 
        RetentionPeriod tentacleRetentionPeriod, 
        string manifestVariableSetId)
    {
        Id = id;
        ExecutionType = executionType;
        ExecutionOwnerId = executionOwnerId;
        ExecutionSnapshotId = executionSnapshotId;
        SpaceId = spaceId;
        ProjectId = projectId;
        EnvironmentId = environmentId;
        TenantId = tenantId;
        SkipActions = skipActions;
        SpecificMachineIds = specificMachineIds;
        ExcludedMachineIds = excludedMachineIds;
        DeployedById = deployedById;
        TaskId = taskId;
        UseGuidedFailure = useGuidedFailure;
        DebugMode = debugMode;
        ForcePackageDownload = forcePackageDownload;
        ForcePackageRedeployment = forcePackageRedeployment;
        FailTargetDiscovery = failTargetDiscovery;
        TentacleRetentionPeriod = tentacleRetentionPeriod;
        ManifestVariableSetId = manifestVariableSetId;
    }

    public ModellingExecutionId Id { get; private set; }
    public ExecutionType ExecutionType { get; private set; }
    public ExecutionOwnerId ExecutionOwnerId { get; private set; }
    public ExecutionSnapshotId ExecutionSnapshotId { get; private set; }
    public SpaceId SpaceId { get; private set; }
    public ProjectId ProjectId { get; private set; }
    public DeploymentEnvironmentId EnvironmentId { get; private set; }
    /// <summary>
    /// Declared nullable even though the constructor parameter is not, so code that reads this and
    /// the three collections below should allow for null.
    /// </summary>
    public TenantId? TenantId { get; private set; }
    public ReferenceCollection? SkipActions { get; private set; }
    public ReferenceCollection? SpecificMachineIds { get; private set; }
    public ReferenceCollection? ExcludedMachineIds { get; private set; }
    public string DeployedById { get; private set; }
    public string TaskId { get; private set; }
    public bool UseGuidedFailure { get; private set; }
    public DebugModeValue DebugMode { get; private set; }
    public bool ForcePackageDownload { get; private set; }
    public bool ForcePackageRedeployment { get; private set; }
    public bool FailTargetDiscovery { get; private set; }
    /// <summary>
    /// Tells the generated deep clone to copy this value with RetentionPeriodCloner.
    /// </summary>
    [DeepCloner<RetentionPeriodCloner, RetentionPeriod>]
    public RetentionPeriod TentacleRetentionPeriod { get; private set; }
    /// <summary>
    /// Nullable, so an execution may carry no manifest variable set id.
    /// </summary>
    public string? ManifestVariableSetId { get; private set; }
}
