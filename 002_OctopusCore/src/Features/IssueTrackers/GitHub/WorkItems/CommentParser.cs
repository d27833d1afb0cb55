using System.Text.RegularExpressions;
using CalvaDor.MessageContracts.Features.BuildInformation;

namespace Octopus.Core.Features.IssueTrackers.GitHub.WorkItems;

/// <summary>
/// Finds the GitHub issues a commit comment refers to: "#123" (an issue of the build's own
/// repository), "owner/repo#123", and links such as "https://github.com/owner/repo/issues/123".
/// </summary>
public class CommentParser
{
    static readonly Regex IssueReferenceRegex = new(
        @"(?:(?<=^|[\s(\[])(?:(?<owner>[\w.-]+)/(?<repo>[\w.-]+))?#(?<number>\d+)\b)|(?:https?://[^\s/]+/(?<owner>[\w.-]+)/(?<repo>[\w.-]+)/(?:issues|pull)/(?<number>\d+))",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    public IReadOnlyList<GitHubIssueReference> ParseWorkItemReferences(Commit commit)
    {
        if (string.IsNullOrWhiteSpace(commit.Comment))
            return Array.Empty<GitHubIssueReference>();

        return IssueReferenceRegex.Matches(commit.Comment)
            .Select(m => new GitHubIssueReference(
                m.Groups["owner"].Success ? m.Groups["owner"].Value : null,
                m.Groups["repo"].Success ? m.Groups["repo"].Value : null,
                int.Parse(m.Groups["number"].Value)))
            .Distinct()
            .ToArray();
    }
}

/// <summary>
/// One issue a comment refers to; owner and repo are null when the comment named only the number.
/// </summary>
public record GitHubIssueReference(string? Owner, string? Repo, int Number);
