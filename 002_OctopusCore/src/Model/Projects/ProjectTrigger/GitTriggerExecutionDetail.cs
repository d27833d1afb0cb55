/*
 * Git-trigger variant of the execution detail, recording each discovered commit with its
 * repository URL and ref, plus the last release created.
 */
using System;
using CalvaDor.MessageContracts.Features.Projects.Releases;

namespace Octopus.Core.Model.Projects.ProjectTrigger;

public record GitTriggerExecutionDetail : ProjectTriggerExecutionDetail
{
    public override ProjectTriggerExecutionDetailType Type => ProjectTriggerExecutionDetailType.GitTrigger;
    /// <summary>
    /// Starts as an empty array rather than null.
    /// </summary>
    public DiscoveredGitCommit[] DiscoveredCommits { get; init; } = Array.Empty<DiscoveredGitCommit>();
    public ReleaseId? LastCreatedReleaseId { get; init; }
}

public record DiscoveredGitCommit(string RepositoryUrl, string GitRef, string GitCommit);
