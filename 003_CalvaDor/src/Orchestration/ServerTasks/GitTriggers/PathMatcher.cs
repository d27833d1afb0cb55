/*
 * Decides whether a changed path passes glob filters: the path must match some include pattern, or
 * the include list is empty, and must match no exclude pattern.
 */
using System.Linq;
using GlobExpressions;

namespace CalvaDor.Orchestration.ServerTasks.GitTriggers;

public static class PathMatcher
{
    public static bool PassesFilter(string[] includePaths, string[] excludePaths, string changedPath)
    {
        return MatchIncludePaths(includePaths, changedPath) &&
               MatchExcludePaths(excludePaths, changedPath);
    }

    private static bool MatchIncludePaths(string[] includePaths, string changedPath)
    {
        return includePaths.Length == 0 ||
               includePaths.Any(p => Matches(p, changedPath));
    }

    private static bool MatchExcludePaths(string[] excludePaths, string changedPath)
    {
        return excludePaths.Length == 0 ||
               excludePaths.All(p => !Matches(p, changedPath));
    }

    private static bool Matches(string pattern, string filePath)
    {
        return Glob.IsMatch(filePath, pattern, GlobOptions.MatchFullPath);
    }
}
