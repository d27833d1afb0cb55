/*
 * Defines the git-trigger variant of the execution detail resource, listing each discovered commit
 * as a repository URL, ref and commit, plus the release it last created, if any. Type is fixed to
 * GitTrigger to set it apart from the feed variant.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects.Releases;

namespace Octopus.Core.Features.ProjectTriggers.Bff.MessageContracts;

public record DiscoveredGitCommitResource(string RepositoryUrl, string GitRef, string GitCommit);

public class GitTriggerExecutionDetailResource : ProjectTriggerExecutionDetailResource
{
    public GitTriggerExecutionDetailResource(DiscoveredGitCommitResource[] discoveredCommits)
    {
        DiscoveredCommits = discoveredCommits;
    }

    [Required]
    public override ProjectTriggerExecutionDetailResourceType Type => ProjectTriggerExecutionDetailResourceType.GitTrigger;

    [Required]
    public DiscoveredGitCommitResource[] DiscoveredCommits { get; set; }

    [Optional]
    public ReleaseId? LastCreatedReleaseId { get; set; }
}
