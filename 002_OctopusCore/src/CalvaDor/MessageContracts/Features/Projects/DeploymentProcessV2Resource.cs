using System;
using System.Collections.Generic;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.MessageContracts.Features.Projects;

/// <summary>
/// A project's deployment process as the second version of the API carries it: its process
/// elements in order, its version, the snapshot last taken of it and who changed it last.
/// </summary>
public class DeploymentProcessV2Resource : Resource, IProcessV2Resource
{
    public SpaceId SpaceId { get; set; } = default!;

    public ProjectId ProjectId { get; set; } = default!;

    public IList<ProcessElementResource> Steps { get; set; } = new List<ProcessElementResource>();

    public int Version { get; set; }

    public string? LastSnapshotId { get; set; }

    public DateTimeOffset? LastModifiedOn { get; set; }

    public string? LastModifiedBy { get; set; }
}
