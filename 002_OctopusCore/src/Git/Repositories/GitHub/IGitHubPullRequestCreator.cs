/*
 * Declares opening a pull request from a source branch into a destination branch, returning an
 * integer id and URL.
 */
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Git.Repositories.GitHub;

public interface IGitHubPullRequestCreator
{
    Task<(int Id, string Url)> CreatePullRequest(
        ITaskLog taskLog,
        Uri repoUrl,
        string prTitle,
        string body,
        GitBranch sourceBranch,
        GitBranch destinationBranch,
        CancellationToken cancellationToken);
}
