using System.Diagnostics.CodeAnalysis;
using GlobExpressions;
using Newtonsoft.Json;
using CalvaDor.MessageContracts.Git;
using Octopus.TinyTypes;
using Octopus.Core.VersionControlSystemStorage.Git.Internals;

namespace Octopus.Core.Model.Projects;

public static class GitRefRuleMatcher
{
    public static bool Matches(GitRefRulePattern pattern, GitRef gitRef)
    {
        gitRef.ThrowIfNotFullyQualified();

        return Glob.IsMatch(gitRef.Value, pattern.Value, GlobOptions.MatchFullPath);
    }
}

public class GitRefRulePattern : TinyType<string>
{
    internal GitRefRulePattern(string value) : base(value)
    {
    }
}

public static class GitRefRulePatternExtensionMethods
{
    /// <summary>
    /// A null string gives a null pattern, as the attribute declares to callers.
    /// </summary>
    [return: NotNullIfNotNull("value")]
    public static GitRefRulePattern? ToGitRefRulePattern(this string? value)
    {
        return value != null ? new GitRefRulePattern(value) : null;
    }
}
