// Stand-in for the Octopus.Git library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.Git;

/// <summary>
/// The prefixes of fully qualified reference names.
/// </summary>
public static class GitConstants
{
    internal const string RefPrefix = "refs/";
    internal const string BranchPrefix = "refs/heads/";
    internal const string TagPrefix = "refs/tags/";

    public static bool HasRefPrefix(string? name) => name?.StartsWith(RefPrefix, StringComparison.Ordinal) == true;

    public static bool HasBranchPrefix(string? name) => name?.StartsWith(BranchPrefix, StringComparison.Ordinal) == true;

    public static bool HasTagPrefix(string? name) => name?.StartsWith(TagPrefix, StringComparison.Ordinal) == true;
}
