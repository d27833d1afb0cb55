using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Itsm;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments.DebugModeValue;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace CalvaDor.MessageContracts.Features.Projects.Runbooks;

/// <summary>
/// Runs a runbook snapshot (the named one, or the published or default snapshot) in one or more
/// environments, optionally for a tenant or for the tenants with the given tags.
/// </summary>
[MessageContract]
public class RunRunbookCommandV1 : ICommand<RunRunbookCommandV1, RunRunbookResponseV1>, ISpaceScoped
{
    protected RunRunbookCommandV1()
    {
    }

    public RunRunbookCommandV1(SpaceId spaceId, RunbookId runbookId)
    {
        SpaceId = spaceId;
        RunbookId = runbookId;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = null!;

    [Required]
    public RunbookId RunbookId { get; set; } = null!;

    /// <summary>
    /// Optional; when given, a project keeping its runbooks in Git is refused.
    /// </summary>
    [Optional]
    public ProjectId? ProjectId { get; set; }

    [Required]
    public DeploymentEnvironmentId[] EnvironmentIds { get; set; } = [];

    [Optional]
    public TenantId? TenantId { get; set; }

    [Optional]
    public string[]? TenantTagNames { get; set; }

    [Optional]
    public string? RunbookSnapshotNameOrId { get; set; }

    [Optional]
    public bool UseDefaultSnapshot { get; set; }

    [Optional]
    public bool ForcePackageDownload { get; set; }

    [Optional]
    public bool? UseGuidedFailure { get; set; }

    [Optional]
    public DebugModeValue? DebugMode { get; set; }

    [Optional]
    public PriorityModeValue? Priority { get; set; }

    [Optional]
    public bool FailTargetDiscovery { get; set; }

    [Optional]
    public string? Comments { get; set; }

    [Optional]
    public DateTimeOffset? QueueTime { get; set; }

    [Optional]
    public DateTimeOffset? QueueTimeExpiry { get; set; }

    [Optional]
    public string[] SpecificMachineIds { get; set; } = [];

    [Optional]
    public string[] ExcludedMachineIds { get; set; } = [];

    [Optional]
    public string[] SkipActions { get; set; } = [];

    [Optional]
    public Dictionary<string, string>? FormValues { get; set; }

    [Optional]
    public ChangeRequestSettings[]? ChangeRequestSettings { get; set; }

    /// <summary>
    /// The environments to run in.
    /// </summary>
    public DeploymentEnvironmentId[] GetEnvironmentIds() => EnvironmentIds;

    /// <summary>
    /// The tenant to run for, or null for an untenanted run (or one chosen by tenant tags).
    /// </summary>
    public TenantId[]? GetTenantIds() => TenantId is null ? null : new[] { TenantId };
}
