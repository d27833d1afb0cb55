/*
 * Builds browser links into a github.com repository: a compare page for opening a pull request, a
 * blob view of a process template file, and a tree view of a project template folder. Each link
 * method first splits the repository URL into owner and repository name with the shared parser. It
 * then shortens the branch or ref and composes the path without URL-encoding.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Model.Exceptions;
using CalvaDor.MessageContracts.Git;
using Octopus.Git;

namespace Octopus.Core.Git.LinkProviders;

public class GitHubLinkProvider : IProviderSpecificGitLinkProvider
{
    const string Host = "github.com";
    const string DotGitSuffix = ".git";

    public bool CanProvideLinksFor(Uri uri)
    {
        return uri.Host == Host;
    }

    public async Task<Uri> GetCreatePullRequestLink(Uri uri, GitBranch targetBranch, GitBranch sourceBranch, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
        var (owner, repoName) = ParseRepositoryPath(uri);
        var shortTargetBranch = targetBranch.ToShortName();
        var shortSourceBranch = sourceBranch.ToShortName();
        return new Uri($"https://{Host}/{owner}/{repoName}/compare/{shortTargetBranch}...{shortSourceBranch}");
    }

    public async Task<Uri> GetProcessTemplateLink(Uri uri,
        GitBasePath basePath,
        GitRef gitRef,
        string slug,
        CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
        var (owner, repoName) = ParseRepositoryPath(uri);

        var shortGitRef = gitRef.ToShortName();
        // Slashes are trimmed from both ends of the base path so none are doubled: base path
        // /.octopus/ and slug deploy give .octopus/process-templates/deploy.ocl.
        var path = $"{basePath.Value.Trim('/')}/process-templates/{slug}.ocl";

        return new Uri($"https://{Host}/{owner}/{repoName}/blob/{shortGitRef}/{path}");
    }

    public async Task<Uri> GetProjectTemplateLink(Uri uri,
        GitBasePath basePath,
        GitRef gitRef,
        string slug,
        CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
        var (owner, repoName) = ParseRepositoryPath(uri);

        var shortGitRef = gitRef.ToShortName();
        var path = $"{basePath.Value.Trim('/')}/project-templates/{slug}";

        return new Uri($"https://{Host}/{owner}/{repoName}/tree/{shortGitRef}/{path}");
    }

    (string owner, string repo) ParseRepositoryPath(Uri uri)
    {
        // Empty entries are dropped, so /acme/web.git/ yields acme and web.git; segments after the
        // second are ignored.
        var split = uri.AbsolutePath.Split("/", StringSplitOptions.RemoveEmptyEntries);
        if (split.Length < 2)
            throw new DomainException($"Expected at least two parts to the URL path, found {split.Length}")
                    .WithData("url", uri);

        var owner = split[0];
        var repo = split[1];

        // GitHub urls can link to the repository with an optional trailing '.git'.
        // For building deep links, we want to ensure we remove that if found
        if (repo.EndsWith(DotGitSuffix))
            repo = repo[..^DotGitSuffix.Length];

        return (owner, repo);
    }
}
