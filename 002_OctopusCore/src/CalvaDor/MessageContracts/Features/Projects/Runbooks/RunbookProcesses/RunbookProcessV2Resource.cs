using System;
using System.Collections.Generic;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookProcesses;

/// <summary>
/// A runbook's process as the second version of the API carries it: its process elements in
/// order, its runbook, its version, the snapshot last taken of it and who changed it last.
/// </summary>
public class RunbookProcessV2Resource : Resource, IProcessV2Resource
{
    public RunbookProcessV2Resource()
    {
    }

    public RunbookProcessV2Resource(int version)
    {
        Version = version;
    }

    public SpaceId SpaceId { get; set; } = default!;

    public ProjectId ProjectId { get; set; } = default!;

    public string RunbookId { get; set; } = default!;

    public IList<ProcessElementResource> Steps { get; set; } = new List<ProcessElementResource>();

    public int Version { get; set; }

    public string? LastSnapshotId { get; set; }

    public DateTimeOffset? LastModifiedOn { get; set; }

    public string? LastModifiedBy { get; set; }
}
