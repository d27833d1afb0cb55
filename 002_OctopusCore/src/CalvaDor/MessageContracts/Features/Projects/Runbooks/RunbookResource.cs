/*
 * Holds a runbook's settings for API replies. Collections start empty and the retention policy
 * starts from RunbookRetentionPolicy.Default(), so a new instance has usable values for those
 * without extra setup.
 */
using System;
using System.Collections.Generic;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.TagSets;
using Octopus.Core.ExecutionsV2.Connectivity;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;

namespace CalvaDor.MessageContracts.Features.Projects.Runbooks;

/// <summary>
/// A runbook as the API returns it: its project, process and published snapshot, where and how it
/// runs, how long its runs are kept and its tags.
/// </summary>
public class RunbookResource : Resource
{
    /// <summary>
    /// default! leaves these ids and the name null until assigned.
    /// </summary>
    public SpaceId SpaceId { get; set; } = default!;

    public ProjectId ProjectId { get; set; } = default!;

    public string Name { get; set; } = default!;

    public string? Slug { get; set; }

    public string? Description { get; set; }

    /// <summary>
    /// The process and published snapshot ids are plain strings and stay null until set.
    /// </summary>
    public string? RunbookProcessId { get; set; }

    public string? PublishedRunbookSnapshotId { get; set; }

    public TenantedDeploymentMode MultiTenancyMode { get; set; }

    /// <summary>
    /// default! leaves the policy null until assigned, unlike the retention policy below.
    /// </summary>
    public DeploymentConnectivityPolicy ConnectivityPolicy { get; set; } = default!;

    public RunbookEnvironmentScope EnvironmentScope { get; set; }

    public ReferenceCollection<DeploymentEnvironmentId> Environments { get; set; } = new();

    public GuidedFailureMode DefaultGuidedFailureMode { get; set; }

    /// <summary>
    /// Default() is called once for each instance, when that instance is created.
    /// </summary>
    public RunbookRetentionPolicy RunRetentionPolicy { get; set; } = RunbookRetentionPolicy.Default();

    public bool ForcePackageDownload { get; set; }

    public bool FailTargetDiscovery { get; set; }

    /// <summary>
    /// Starts as an empty list.
    /// </summary>
    public List<TagCanonicalIdOrName> RunbookTags { get; set; } = new();

    public string? LastModifiedBy { get; set; }

    public DateTimeOffset? LastModifiedOn { get; set; }
}
