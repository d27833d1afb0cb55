using System;
using System.Collections.Generic;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Core.Resources;

namespace CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookSnapshots;

/// <summary>
/// A snapshot of a runbook as the API returns it: the frozen process and variable sets it was
/// assembled from, the packages and Git resources it selected, and for a runbook kept in Git the
/// reference it was taken at.
/// </summary>
public class RunbookSnapshotResource : Resource
{
    protected RunbookSnapshotResource()
    {
    }

    public RunbookSnapshotResource(SpaceId spaceId, ProjectId projectId, RunbookId runbookId, string name, DateTimeOffset assembled, string frozenRunbookProcessId, string frozenProjectVariableSetId, string projectVariableSetSnapshotId)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
        RunbookId = runbookId;
        Name = name;
        Assembled = assembled;
        FrozenRunbookProcessId = frozenRunbookProcessId;
        FrozenProjectVariableSetId = frozenProjectVariableSetId;
        ProjectVariableSetSnapshotId = projectVariableSetSnapshotId;
    }

    public SpaceId SpaceId { get; set; } = default!;

    public ProjectId ProjectId { get; set; } = default!;

    public RunbookId RunbookId { get; set; } = default!;

    public string Name { get; set; } = default!;

    public string? Notes { get; set; }

    public DateTimeOffset Assembled { get; set; }

    public string FrozenRunbookProcessId { get; set; } = default!;

    public string FrozenProjectVariableSetId { get; set; } = default!;

    public string ProjectVariableSetSnapshotId { get; set; } = default!;

    public List<string> LibraryVariableSetSnapshotIds { get; set; } = new();

    public List<SelectedPackage> SelectedPackages { get; set; } = new();

    public List<SelectedGitResource> SelectedGitResources { get; set; } = new();

    public SnapshotGitReferenceResource? GitReference { get; set; }

    public string? LastModifiedBy { get; set; }

    public DateTimeOffset? LastModifiedOn { get; set; }
}
