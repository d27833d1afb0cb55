using System.Text.RegularExpressions;

namespace Octopus.Core.Features.Events;

static class PascalCaseStringExtensionMethods
{
    static readonly Regex WordBoundary = new("(?<=[a-z0-9])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])", RegexOptions.Compiled);

    /// <summary>
    /// Puts a space between the words of a PascalCase name, so "DeploymentProcess" reads
    /// "Deployment Process" and "APIKey" reads "API Key".
    /// </summary>
    public static string SplitPascalCase(this string value)
        => string.IsNullOrEmpty(value) ? value : WordBoundary.Replace(value, " ");
}
