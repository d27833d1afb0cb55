/*
 * Pulls the owner and repository names out of a commit link.
 */
using System.Text.RegularExpressions;
using Octopus.Data;

namespace Octopus.Core.Features.IssueTrackers.GitHub;

static class LinkParser
{
    static readonly Regex OwnerRepoRegex = new Regex(@"(?:https?://)?(?:[^?/\s]+[?/])(.*)", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    public static IResult<(string owner, string repo)> GetOwnerRepoFromCommitLink(string? commitLink)
    {
        var parts = OwnerRepoRegex.Match(commitLink!).Groups[1].Value.Split('/', '#');

        return parts.Length >= 2
            ? Result<(string owner, string repo)>.Success((parts[0], parts[1]))
            : Result<(string owner, string repo)>.Failed("Incorrect number of owner repo parts");
    }
}
