/*
 * Finds a pull request link for a project by asking the first registered provider whose check
 * accepts the project's Git URL. Projects not stored in Git, and URLs that no provider accepts,
 * give an empty result instead of an error.
 */
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Git.LinkProviders;

public class GitLinkProvider : IGitLinkProvider
{
    readonly ICollection<IProviderSpecificGitLinkProvider> providers;

    public GitLinkProvider(ICollection<IProviderSpecificGitLinkProvider> providers)
    {
        this.providers = providers;
    }

    public async Task<IGitLinkResult> TryGetCreatePullRequestLink(Project project,
        GitBranch targetBranch,
        GitBranch sourceBranch,
        CancellationToken cancellationToken)
    {
        if (project.PersistenceSettings is not GitPersistenceSettings settings) return IGitLinkResult.None();

        var uri = new Uri(settings.Url);
        // The order of the collection decides which provider wins when several accept the same
        // URL.
        var provider = providers.FirstOrDefault(p => p.CanProvideLinksFor(uri));

        if (provider == null) return IGitLinkResult.None();

        var link = await provider.GetCreatePullRequestLink(uri, targetBranch, sourceBranch, cancellationToken);
        if (link == null) return IGitLinkResult.None();
        return IGitLinkResult.Found(link);
    }
}
