using System;
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Git.LinkProviders;

/// <summary>
/// Creates a URI to a Git provider's website at a specific location for the given scenario.<br/>
/// For example, implementations of this interface may create a URI such that it points
/// to a "Pull Requests" page within a Git provider.<br/>
/// This interface is intended to only work on a single website domain at a time and
/// be registered multiple times within Server's <see cref="IGitLinkProvider"/>.
/// </summary>
public interface IProviderSpecificGitLinkProvider
{
    /// <summary>
    /// Examines the host name of <see cref="uri"/> to determine if this
    /// provider is able to work with a given <see cref="Uri"/>.
    /// </summary>
    /// <param name="uri">The site being queried. Example; http://github.com</param>
    /// <returns><c>true</c> if this <see cref="IProviderSpecificGitLinkProvider"/> can operate for a given <see cref="Uri"/>; otherwise, <c>false</c>.</returns>
    bool CanProvideLinksFor(Uri uri);

    /// <summary>
    /// Retrieves a Git provider-specific URI for creating a pull request.
    /// </summary>
    /// <param name="uri">The site being queried. Example; http://github.com</param>
    /// <param name="targetBranch">The target branch, such as "v1.1" or "main"</param>
    /// <param name="sourceBranch">The source branch, such as "feature-branch" or "current-branch"</param>
    /// <param name="cancellationToken">A token to cancel the operation externally.</param>
    Task<Uri?> GetCreatePullRequestLink(Uri uri, GitBranch targetBranch, GitBranch sourceBranch, CancellationToken cancellationToken);

    /// <summary>
    /// Retrieves a Git provider-specific URI for retrieving a process template
    /// </summary>
    /// <param name="uri">URI of the provider. Example; http://github.com</param>
    /// <param name="basePath">Base path for octopus containing projects folder. Example; `.octopus`</param>
    /// <param name="gitRef">Git reference. Example; `main`</param>
    /// <param name="slug">Project slug. Example; `project-1`</param>
    /// <param name="cancellationToken">A token to cancel the operation externally.</param>
    Task<Uri?> GetProcessTemplateLink(Uri uri, GitBasePath basePath, GitRef gitRef, string slug, CancellationToken cancellationToken);

    /// <summary>
    /// Retrieves a Git provider-specific URI for retrieving a project template
    /// </summary>
    /// <param name="uri">URI of the provider. Example; http://github.com</param>
    /// <param name="basePath">Base path for octopus containing projects folder. Example; `.octopus`</param>
    /// <param name="gitRef">Git reference. Example; `main`</param>
    /// <param name="slug">Project slug. Example; `project-1`</param>
    /// <param name="cancellationToken">A token to cancel the operation externally.</param>
    Task<Uri?> GetProjectTemplateLink(Uri uri, GitBasePath basePath, GitRef gitRef, string slug, CancellationToken cancellationToken);
}
