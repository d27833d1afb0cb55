/*
 * Holds a deployment's state for API replies, keyed by DeploymentId through
 * Resource<DeploymentId>. Every collection starts empty and every nullable member starts null, so
 * lists and maps can be read without a null check.
 */
using System;
using System.Collections.Generic;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.DeploymentTargetTag;
using CalvaDor.MessageContracts.Features.Itsm;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;

/// <summary>
/// A deployment as the API returns it: the release, environment and tenant it deploys to, the
/// choices it was made with, its task and what it has deployed to.
/// </summary>
public class DeploymentResource : Resource<DeploymentId>
{
    /// <summary>
    /// default! leaves these ids null until set; the null-forgiving operator only quiets the
    /// compiler.
    /// </summary>
    public SpaceId SpaceId { get; set; } = default!;

    public ProjectId ProjectId { get; set; } = default!;

    public ReleaseId ReleaseId { get; set; } = default!;

    public ChannelId ChannelId { get; set; } = default!;

    public DeploymentEnvironmentId EnvironmentId { get; set; } = default!;

    /// <summary>
    /// Left null unless assigned; readers must handle null here and for the process, variable set
    /// and task ids below.
    /// </summary>
    public TenantId? TenantId { get; set; }

    public string? DeploymentProcessId { get; set; }

    public string? ManifestVariableSetId { get; set; }

    public ServerTaskId? TaskId { get; set; }

    public string Name { get; set; } = default!;

    public string? Comments { get; set; }

    public DateTimeOffset Created { get; set; }

    /// <summary>
    /// Both queue times are nullable and stay null unless assigned.
    /// </summary>
    public DateTimeOffset? QueueTime { get; set; }

    public DateTimeOffset? QueueTimeExpiry { get; set; }

    public bool ForcePackageDownload { get; set; }

    public bool ForcePackageRedeployment { get; set; }

    public bool FailTargetDiscovery { get; set; }

    public bool UseGuidedFailure { get; set; }

    /// <summary>
    /// The collection expression gives an empty array, not null, when no settings are set.
    /// </summary>
    public ChangeRequestSettings[] ChangeRequestSettings { get; set; } = [];

    public PriorityModeValue? Priority { get; set; }

    /// <summary>
    /// Inside this namespace the bare name DebugModeValue resolves to the child namespace, so the
    /// type has to be written with its namespace prefix.
    /// </summary>
    public DebugModeValue.DebugModeValue? DebugMode { get; set; }

    public ReferenceCollection SkipActions { get; set; } = new();

    public ReferenceCollection SpecificMachineIds { get; set; } = new();

    public ReferenceCollection ExcludedMachineIds { get; set; } = new();

    /// <summary>
    /// Typed by DeploymentTargetTagId, unlike the untyped ReferenceCollection members around it.
    /// </summary>
    public ReferenceCollection<DeploymentTargetTagId> SpecificTargetTagIds { get; set; } = new();

    public ReferenceCollection DeployedToMachineIds { get; set; } = new();

    /// <summary>
    /// Starts as an empty dictionary, so form values can be added without allocating it first.
    /// </summary>
    public Dictionary<string, string> FormValues { get; set; } = new();

    public RetentionPeriod? TentacleRetentionPeriod { get; set; }

    public List<ReleaseChangesResource> Changes { get; set; } = new();

    public string? ChangesMarkdown { get; set; }

    public string DeployedBy { get; set; } = default!;

    public string? DeployedById { get; set; }

    public bool FailureEncountered { get; set; }

    public ExecutionPlanLogContext? ExecutionPlanLogContext { get; set; }

    public string? LastModifiedBy { get; set; }

    public DateTimeOffset? LastModifiedOn { get; set; }
}
