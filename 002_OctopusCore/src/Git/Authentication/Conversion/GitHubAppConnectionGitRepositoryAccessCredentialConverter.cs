/*
 * Converts a GitHub App connection credential into a GitHubRepositoryGitCredential bound to the
 * credential's connection id and the two token services injected here. The restricted and
 * unrestricted paths differ only in the isUnrestricted flag, which that credential checks when it
 * fetches its read token.
 */
using Octopus.Core.Features.GitHub;
using Octopus.Core.Model.GitCredentials;
using Octopus.Core.Model.GitHub.Spaces;
using Octopus.Git.Credentials;

namespace Octopus.Core.Git.Authentication.Conversion;

public class GitHubAppConnectionGitRepositoryAccessCredentialConverter : GitCredentialConverter<GitHubAppConnectionGitRepositoryAccessCredential>
{
    readonly IGitHubAppConnectionTokenService<SpaceGitHubAppConnection> gitHubAppConnectionTokenService;
    readonly IGitHubAppUserTokenService gitHubAppUserTokenService;

    public GitHubAppConnectionGitRepositoryAccessCredentialConverter(
        IGitHubAppConnectionTokenService<SpaceGitHubAppConnection> gitHubAppConnectionTokenService,
        IGitHubAppUserTokenService gitHubAppUserTokenService)
    {
        this.gitHubAppConnectionTokenService = gitHubAppConnectionTokenService;
        this.gitHubAppUserTokenService = gitHubAppUserTokenService;
    }

    /// <summary>
    /// Only GitHubAppConnectionId is taken from the credential. No token is requested until the
    /// result is asked for a read or write credential.
    /// </summary>
    protected override IRepositoryGitCredential ConvertInternal(GitHubAppConnectionGitRepositoryAccessCredential credential) =>
        new GitHubRepositoryGitCredential(credential.GitHubAppConnectionId, gitHubAppConnectionTokenService, gitHubAppUserTokenService);

    /// <summary>
    /// With isUnrestricted: true, GetReadCredential calls GetConnectionTokenUnrestricted. Write
    /// tokens come from the user token service either way.
    /// </summary>
    protected override IRepositoryGitCredential ConvertUnrestrictedInternal(GitHubAppConnectionGitRepositoryAccessCredential credential) =>
        new GitHubRepositoryGitCredential(credential.GitHubAppConnectionId, gitHubAppConnectionTokenService, gitHubAppUserTokenService, isUnrestricted: true);
}
