/*
 * Holds a runbook run's state for API replies under the Resource base. Its collections start empty
 * and its nullable members start null, so lists and maps can be read straight away.
 */
using System;
using System.Collections.Generic;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Itsm;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments.DebugModeValue;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;

/// <summary>
/// A run of a runbook as the API returns it: the snapshot, environment and tenant it runs
/// against, the choices it was made with, its task and what it has run on. A run that is about
/// to be created carries its prompted form values too.
/// </summary>
public class RunbookRunResource : Resource
{
    /// <summary>
    /// default! leaves these ids null until set; the null-forgiving operator only silences the
    /// compiler.
    /// </summary>
    public SpaceId SpaceId { get; set; } = default!;

    public ProjectId ProjectId { get; set; } = default!;

    /// <summary>
    /// The runbook and snapshot ids are plain strings here, not typed ids.
    /// </summary>
    public string RunbookId { get; set; } = default!;

    public string? RunbookName { get; set; }

    public string RunbookSnapshotId { get; set; } = default!;

    public string? FrozenRunbookProcessId { get; set; }

    public DeploymentEnvironmentId EnvironmentId { get; set; } = default!;

    /// <summary>
    /// Null unless a tenant is assigned; the same holds for the variable set and task ids below.
    /// </summary>
    public TenantId? TenantId { get; set; }

    public string? ManifestVariableSetId { get; set; }

    public ServerTaskId? TaskId { get; set; }

    public string Name { get; set; } = default!;

    public string? Comments { get; set; }

    public DateTimeOffset Created { get; set; }

    public DateTimeOffset? QueueTime { get; set; }

    public DateTimeOffset? QueueTimeExpiry { get; set; }

    public bool ForcePackageDownload { get; set; }

    public bool FailTargetDiscovery { get; set; }

    public bool UseGuidedFailure { get; set; }

    public PriorityModeValue? Priority { get; set; }

    /// <summary>
    /// The using directive for the DebugModeValue namespace lets the type be named here without a
    /// prefix.
    /// </summary>
    public DebugModeValue? DebugMode { get; set; }

    public ReferenceCollection SkipActions { get; set; } = new();

    public ReferenceCollection SpecificMachineIds { get; set; } = new();

    public ReferenceCollection ExcludedMachineIds { get; set; } = new();

    public ReferenceCollection DeployedToMachineIds { get; set; } = new();

    /// <summary>
    /// Starts empty, so form values can be added without allocating the dictionary first.
    /// </summary>
    public Dictionary<string, string> FormValues { get; set; } = new();

    /// <summary>
    /// The collection expression gives an empty array, not null, when no settings are set.
    /// </summary>
    public ChangeRequestSettings[] ChangeRequestSettings { get; set; } = [];

    public RetentionPeriod? TentacleRetentionPeriod { get; set; }

    /// <summary>
    /// default! leaves the name null until assigned.
    /// </summary>
    public string DeployedBy { get; set; } = default!;

    public string? DeployedById { get; set; }

    public bool FailureEncountered { get; set; }

    public ExecutionPlanLogContext? ExecutionPlanLogContext { get; set; }

    public string? LastModifiedBy { get; set; }

    public DateTimeOffset? LastModifiedOn { get; set; }
}
