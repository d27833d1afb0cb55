/*
 * Turns an entity ID or a set of Git access settings into a repository wrapper. When only an ID is
 * given, the settings are looked up first. Feature toggles and the credential type then decide
 * whether the raw repository comes from the GitHub API factory or the general Git factory. The
 * stored credentials are converted separately and bound, together with the author provider, into a
 * new GitRepository, so every call through the result carries that credential.
 */
using Octopus.Core.Git.Authentication.Conversion;
using Octopus.Core.Git.Metadata;
using Octopus.Core.Git.Repositories.GitHub;
using Octopus.Core.Model.Git;
using Octopus.Core.Model.GitCredentials;
using Octopus.Core.Persistence.Git;
using Octopus.Git.Credentials;
using Octopus.Git.Repositories;
using CalvaDor.MessageContracts;
using Octopus.TinyTypes;
using IGitRepositoryAccessSettings = Octopus.Core.Model.Git.IGitRepositoryAccessSettings;
using ProjectId = CalvaDor.MessageContracts.Features.Projects.ProjectId;

namespace Octopus.Core.Git.Repositories;

public class GitRepositoryFactory : IGitRepositoryFactory
{
    private readonly IRawGitRepositoryFactory rawGitRepositoryFactory;
    private readonly IRawGitHubGitRepositoryFactory rawGitHubGitRepositoryFactory;
    private readonly IUnrestrictedGitRepositoryCredentialConverter gitRepositoryCredentialConverter;
    private readonly IGitAuthorProvider gitAuthorProvider;
    private readonly GitRepositoryFactorySettingsProvider gitRepositoryFactorySettingsProvider;
    private readonly GitHubApiRepositoryFeatureToggle gitHubApiRepositoryFeatureToggle;
    private readonly GitHubApiRepositoryFromUrlFeatureToggle gitHubApiRepositoryFromUrlFeatureToggle;

    public GitRepositoryFactory(
        IRawGitRepositoryFactory rawGitRepositoryFactory,
        IRawGitHubGitRepositoryFactory rawGitHubGitRepositoryFactory,
        IUnrestrictedGitRepositoryCredentialConverter gitRepositoryCredentialConverter,
        IGitAuthorProvider gitAuthorProvider,
        GitRepositoryFactorySettingsProvider gitRepositoryFactorySettingsProvider,
        GitHubApiRepositoryFeatureToggle gitHubApiRepositoryFeatureToggle,
        GitHubApiRepositoryFromUrlFeatureToggle gitHubApiRepositoryFromUrlFeatureToggle)
    {
        this.rawGitRepositoryFactory = rawGitRepositoryFactory;
        this.rawGitHubGitRepositoryFactory = rawGitHubGitRepositoryFactory;
        this.gitRepositoryCredentialConverter = gitRepositoryCredentialConverter;
        this.gitAuthorProvider = gitAuthorProvider;
        this.gitRepositoryFactorySettingsProvider = gitRepositoryFactorySettingsProvider;
        this.gitHubApiRepositoryFeatureToggle = gitHubApiRepositoryFeatureToggle;
        this.gitHubApiRepositoryFromUrlFeatureToggle = gitHubApiRepositoryFromUrlFeatureToggle;
    }

    /// <summary>
    /// Resolves the entity's stored Git settings, which throws for unsupported ID types or non-Git
    /// projects, then defers to the settings overload.
    /// </summary>
    public async Task<IGitRepository> GetOrCreate(IIdTinyType entityId, CancellationToken cancellationToken)
    {
        var settings = await gitRepositoryFactorySettingsProvider.GetSettings(entityId, cancellationToken);

        return await GetOrCreate(settings, cancellationToken);
    }

    public async Task<IGitRepository> GetOrCreate(IGitRepositoryAccessSettings settings, CancellationToken cancellationToken)
    {
        IRawGitRepository repository;

        if (await UseGitHubApi(settings, cancellationToken))
        {
            repository = rawGitHubGitRepositoryFactory.GetOrCreate(settings);
        }
        else
        {
            repository = await rawGitRepositoryFactory.GetOrCreate(settings, cancellationToken);
        }

        // The credential is converted on every call, after the backend is chosen. The choice
        // depends only on the original settings.
        var credential = gitRepositoryCredentialConverter.Convert(settings.Credentials);

        return new GitRepository(repository,
            credential,
            gitAuthorProvider);
    }

    private async Task<bool> UseGitHubApi(IGitRepositoryAccessSettings settings, CancellationToken cancellationToken)
    {
        if (!await gitHubApiRepositoryFeatureToggle.IsEnabled(cancellationToken))
        {
            return false;
        }

        if (settings.Credentials is GitHubAppConnectionGitRepositoryAccessCredential)
        {
            return true;
        }

        return await gitHubApiRepositoryFromUrlFeatureToggle.IsEnabled(cancellationToken)
               && Uri.TryCreate(settings.Url, UriKind.Absolute, out var url)
               && url.Host.Equals("github.com", StringComparison.OrdinalIgnoreCase);
    }
}
