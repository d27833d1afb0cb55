/*
 * Splits a repository URL's path into segments after dropping the leading slash and a trailing
 * ".git" in any case. For example, "/org/repo.git" gives ["org", "repo"].
 */
namespace Octopus.Core.Features.Git.PullRequests.Vendors;

public static class GitVendorUrlExtensionMethods
{
    const string GitExtension = ".git";

    public static string[] SplitPathIntoSegments(this Uri uri)
    {
        return StripGitSuffix(uri.AbsolutePath.TrimStart('/')).Split('/');
    }

    static string StripGitSuffix(string value)
    {
        return value.EndsWith(GitExtension, StringComparison.OrdinalIgnoreCase)
            ? value[..^GitExtension.Length]
            : value;
    }
}
