/*
 * Turns the issue references found in build commits into work-item links for a GitHub instance.
 * MapMany walks every build, every commit and every reference the CommentParser yields. When a
 * reference lacks an owner or repository, it fills both in from the build's VCS root, reads the
 * issue through the lazily created client and adds one ParsedWorkItem per reference. The first
 * reference that cannot be resolved or read fails the whole call, and the links built so far are
 * dropped. Map is MapMany over a single build.
 */
using CalvaDor.Extensibility.Extensions.WorkItems;
using CalvaDor.Extensibility.Results;
using CalvaDor.MessageContracts.Features.BuildInformation;
using CalvaDor.MessageContracts.Features.IssueTrackers;
using Octokit;
using Octopus.Core.Features.IssueTrackers.GitHub.Configuration;
using Octopus.Data;

namespace Octopus.Core.Features.IssueTrackers.GitHub.WorkItems;

/// <summary>
/// Maps the issues that build information's commit comments refer to onto links into the GitHub
/// instance. An issue's description is its release note (the text of the last issue comment that
/// starts with the release note prefix) or else its title.
/// </summary>
class GitHubWorkItemLinkMapper : IWorkItemLinkMapper
{
    readonly IGitHubConfigurationSettings settings;
    readonly CommentParser commentParser;
    /// <summary>
    /// Its Value is first read in GetDescription, so a disabled tracker, a missing base URL or a
    /// build without references never creates a client.
    /// </summary>
    readonly Lazy<IGitHubClient> gitHubClient;

    public GitHubWorkItemLinkMapper(IGitHubConfigurationSettings settings, CommentParser commentParser, Lazy<IGitHubClient> gitHubClient)
    {
        this.settings = settings;
        this.commentParser = commentParser;
        this.gitHubClient = gitHubClient;
    }

    /// <summary>
    /// Returns the tracker's name; the same name is written into each link's Source.
    /// </summary>
    public string CommentParser => GitHubIssueTracker.Name;

    public bool IsEnabled => settings.IsEnabled;

    public IResultFromExtension<ParsedWorkItem[]> Map(OctopusBuildInformation buildInformation)
        => MapMany([buildInformation]);

    public IResultFromExtension<ParsedWorkItem[]> MapMany(OctopusBuildInformation[] buildInformation)
    {
        // Checked before the base URL, so a disabled tracker reports itself disabled rather than
        // failed.
        if (!IsEnabled)
            return ResultFromExtension<ParsedWorkItem[]>.ExtensionDisabled();

        var baseUrl = settings.BaseUrl;
        if (string.IsNullOrWhiteSpace(baseUrl))
            return ResultFromExtension<ParsedWorkItem[]>.Failed("No BaseUrl is configured for GitHub");

        var releaseNotePrefix = settings.ReleaseNotePrefix;
        var workItems = new List<ParsedWorkItem>();
        foreach (var information in buildInformation)
        {
            // A build with null Commits adds nothing instead of throwing.
            foreach (var commit in information.Commits ?? [])
            {
                foreach (var reference in commentParser.ParseWorkItemReferences(commit))
                {
                    var owner = reference.Owner;
                    var repo = reference.Repo;
                    // If either part is missing, both are taken from the VCS root, so a reference
                    // naming only an owner still resolves to the build's own repository.
                    if (owner is null || repo is null)
                    {
                        // A bare "#123" belongs to the repository the build came from.
                        if (LinkParser.GetOwnerRepoFromCommitLink(information.VcsRoot) is not ISuccessResult<(string owner, string repo)> ownerRepo)
                            return ResultFromExtension<ParsedWorkItem[]>.Failed($"Unable to find the GitHub owner and repository of '{information.VcsRoot}' for issue #{reference.Number}");
                        (owner, repo) = ownerRepo.Value;
                    }

                    string description;
                    // Any exception from the client becomes a failed result that names the issue,
                    // so one unreadable issue ends the loop rather than escaping as an exception.
                    try
                    {
                        description = GetDescription(owner, repo, reference.Number, releaseNotePrefix);
                    }
                    catch (Exception ex)
                    {
                        return ResultFromExtension<ParsedWorkItem[]>.Failed($"Unable to read GitHub issue {owner}/{repo}#{reference.Number}: {ex.Message}");
                    }

                    // Example: base URL "base/" with owner "o", repo "r" and number 5 gives Id
                    // "o/r#5" and LinkUrl "base/o/r/issues/5"; the trailing slash is trimmed so
                    // none is doubled.
                    var link = new WorkItemLink
                    {
                        Id = $"{owner}/{repo}#{reference.Number}",
                        LinkUrl = $"{baseUrl.TrimEnd('/')}/{owner}/{repo}/issues/{reference.Number}",
                        Description = description,
                        Source = GitHubIssueTracker.Name
                    };
                    // Nothing removes duplicates, so an issue mentioned in three commits gives
                    // three work items, one per commit, and its issue is fetched three times.
                    workItems.Add(new ParsedWorkItem(link, commit, information.VcsRoot));
                }
            }
        }

        return ResultFromExtension<ParsedWorkItem[]>.Success(workItems.ToArray());
    }

    /// <summary>
    /// Blocks on the asynchronous client calls and may make two requests for one issue: comments
    /// first, then the issue itself.
    /// </summary>
    string GetDescription(string owner, string repo, int number, string releaseNotePrefix)
    {
        var client = gitHubClient.Value;
        if (!string.IsNullOrWhiteSpace(releaseNotePrefix))
        {
            // GetAllForIssue reads every comment before choosing, and only when a prefix is
            // configured.
            var comments = client.Issue.Comment.GetAllForIssue(owner, repo, number).GetAwaiter().GetResult();
            // Example: prefix "Release note:" and a body of "  release note: Fixed login" match
            // despite case and leading spaces, and the last matching comment wins.
            var releaseNote = comments.LastOrDefault(c => c.Body?.TrimStart().StartsWith(releaseNotePrefix, StringComparison.OrdinalIgnoreCase) == true);
            if (releaseNote != null)
                return releaseNote.Body.TrimStart().Substring(releaseNotePrefix.Length).Trim();
        }

        // Used when no prefix is set or no comment matches; the title is then the description.
        return client.Issue.Get(owner, repo, number).GetAwaiter().GetResult().Title;
    }
}
