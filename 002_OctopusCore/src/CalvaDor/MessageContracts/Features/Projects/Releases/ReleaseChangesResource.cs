using System.Collections.Generic;
using CalvaDor.MessageContracts.Features.BuildInformation;
using CalvaDor.MessageContracts.Features.IssueTrackers;

namespace CalvaDor.MessageContracts.Features.Projects.Releases;

/// <summary>
/// What one release brings: its version and notes, the build information of its packages, and
/// the work items and commits they name.
/// </summary>
public class ReleaseChangesResource
{
    public string Version { get; set; } = default!;

    public string? ReleaseNotes { get; set; }

    public List<ReleasePackageVersionBuildInformation> BuildInformation { get; set; } = new();

    public List<WorkItemLink> WorkItems { get; set; } = new();

    public List<CommitDetails> Commits { get; set; } = new();
}
