using Octopus.Core.Extensions;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Util;
using CalvaDor.MessageContracts.Git;
using Octopus.Git;

namespace Octopus.Core.Git.LinkProviders;

public class GitLabLinkProvider : IProviderSpecificGitLinkProvider
{
    const string Host = "gitlab.com";
    const string DotGitSuffix = ".git";

    public bool CanProvideLinksFor(Uri uri)
    {
        return uri.Host == Host;
    }

    /// <summary>
    /// Builds a new merge request link with source and target branches passed as query parameters.
    /// </summary>
    public async Task<Uri> GetCreatePullRequestLink(Uri uri, GitBranch targetBranch, GitBranch sourceBranch, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
        var (owner, repoName) = ParseRepositoryPath(uri);

        // Url encode both of these as branch names might have slashes (which have meaning in a URL)
        var shortSourceBranch = UrlEncoder.Encode(sourceBranch.ToShortName());
        var shortTargetBranch = UrlEncoder.Encode(targetBranch.ToShortName());

        var builder = new UriBuilder
        {
            Scheme = "https",
            Host = Host,
            Path = $"/{owner}/{repoName}/-/merge_requests/new",
            Query = $"?merge_request[source_branch]={shortSourceBranch}&merge_request[target_branch]={shortTargetBranch}"
        };

        // There odd as heck URL normalization going on in the browser that is transforming `%5b` (which is encoded
        // open brace) - we need the URL to literally use `%5b`. To trick the browser not to normalize it, 
        // this is one way of doing it.
        builder.Query = builder.Query.Replace("[", "%5B").Replace("]", "%5D"); 
        
        return builder.Uri;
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
        var path = $"{basePath.Value.Trim('/')}/process-templates/{slug}.ocl";

        var builder = new UriBuilder
        {
            Scheme = "https",
            Host = Host,
            Path = $"/{owner}/{repoName}/-/blob/{UrlEncoder.Encode(shortGitRef)}/{path}",
        };

        return builder.Uri;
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

        var builder = new UriBuilder
        {
            Scheme = "https",
            Host = Host,
            Path = $"/{owner}/{repoName}/-/tree/{UrlEncoder.Encode(shortGitRef)}/{path}",
        };

        return builder.Uri;
    }

    (string owner, string repo) ParseRepositoryPath(Uri uri)
    {
        // Trimming first keeps leading or trailing slashes from producing an empty owner or
        // repository name.
        var trimmedUrl = uri.AbsolutePath.Trim('/');

        var lastSlash = trimmedUrl.LastIndexOf('/');
        // A single path segment has no owner, so it is rejected.
        if (lastSlash == -1)
            throw new DomainException($"Expected at least two parts to the URL path")
                    .WithData("url", uri);


        // GitLab urls go owner/group/group2/repo - it is variable number of parts on the owner
        var owner = trimmedUrl[..lastSlash].Trim('/');
        // The slice starts at the slash itself, hence the trim; for "/grp/sub/app.git" owner is
        // "grp/sub" and repo is "app".
        var repo = trimmedUrl[lastSlash..].Trim('/');

        // GitLab urls can link to the repository with an optional trailing '.git'.
        // For building deep links, we want to ensure we remove that if found
        if (repo.EndsWith(DotGitSuffix))
            repo = repo[..^DotGitSuffix.Length];

        return (owner, repo);
    }
}
