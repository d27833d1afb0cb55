using System;
using System.Collections.Generic;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.MessageContracts.Features.Projects;

/// <summary>
/// A project's deployment process as the API carries it: its steps in order, its version, the
/// snapshot last taken of it and who changed it last.
/// </summary>
public class DeploymentProcessResource : Resource, IProcessResource
{
    public SpaceId SpaceId { get; set; } = default!;

    public ProjectId ProjectId { get; set; } = default!;

    public IList<DeploymentStepResource> Steps { get; } = new List<DeploymentStepResource>();

    public int Version { get; set; }

    public string? LastSnapshotId { get; set; }

    public DateTimeOffset? LastModifiedOn { get; set; }

    public string? LastModifiedBy { get; set; }
}
