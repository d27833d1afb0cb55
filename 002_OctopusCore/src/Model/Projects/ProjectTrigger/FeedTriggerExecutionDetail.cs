/*
 * Defines the abstract base for trigger execution details, whose Type tells the variants apart,
 * and the feed-trigger variant recording the discovered package versions and the last release
 * created.
 */
using System;
using CalvaDor.MessageContracts.Features.Projects.Releases;

namespace Octopus.Core.Model.Projects.ProjectTrigger;

public abstract record ProjectTriggerExecutionDetail
{
    public abstract ProjectTriggerExecutionDetailType Type { get; }
}

public record FeedTriggerExecutionDetail : ProjectTriggerExecutionDetail
{
    public override ProjectTriggerExecutionDetailType Type => ProjectTriggerExecutionDetailType.FeedTrigger;
    /// <summary>
    /// Starts as an empty array rather than null.
    /// </summary>
    public DiscoveredPackageVersion[] DiscoveredPackages { get; init; } = Array.Empty<DiscoveredPackageVersion>();
    public ReleaseId? LastCreatedReleaseId { get; init; }
}

public record DiscoveredPackageVersion(string PackageId, string Version);
