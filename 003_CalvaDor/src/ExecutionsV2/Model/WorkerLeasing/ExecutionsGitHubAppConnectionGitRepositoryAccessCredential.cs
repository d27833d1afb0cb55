/*
 * Git repository credential that identifies access through a GitHub App connection id. Its Type is
 * fixed to GitHub.
 */
using Octopus.Core.Features.GitHub.MessageContracts;

namespace CalvaDor.ExecutionsV2.Model.WorkerLeasing;

public record ExecutionsGitHubAppConnectionGitRepositoryAccessCredential : ExecutionsGitRepositoryAccessCredential
{
    public ExecutionsGitHubAppConnectionGitRepositoryAccessCredential(GitHubAppConnectionId gitHubAppConnectionId)
    {
        GitHubAppConnectionId = gitHubAppConnectionId;
    }

    public override ExecutionsGitRepositoryAccessCredentialType Type => ExecutionsGitRepositoryAccessCredentialType.GitHub;

    public GitHubAppConnectionId GitHubAppConnectionId { get; }
}
