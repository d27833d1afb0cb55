using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Git.LinkProviders;

/// <summary>
/// Retrieves a website URL for a given Git provider.<br/>
/// This could, for example, be a link to a create a Pull Request in a Git provider.<br/>
/// This is a general purpose provider interface used within Server
/// that will call any number of provider-specific implementations of <see cref="IProviderSpecificGitLinkProvider"/>
/// to try and get the URL.
/// </summary>
public interface IGitLinkProvider
{
    /// <summary>
    /// Retrieves a hyperlink to the Git provider for creating a pull request.
    /// </summary>
    /// <param name="targetBranch">The target branch, such as "v1.1" or "main"</param>
    /// <param name="sourceBranch">The source branch, such as "feature-branch" or "current-branch"</param>
    /// <param name="cancellationToken">A token to cancel the operation externally.</param>
    /// <returns>A <see cref="IGitLinkResult"/> representing a result from calling each registered <see cref="IProviderSpecificGitLinkProvider"/>.</returns>
    Task<IGitLinkResult> TryGetCreatePullRequestLink(
        Project project,
        GitBranch targetBranch,
        GitBranch sourceBranch,
        CancellationToken cancellationToken);
}
