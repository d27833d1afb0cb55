using System.Text.RegularExpressions;

namespace CalvaDor.Communications.EphemeralEnvironments;

public static class EphemeralEnvironmentHelpers
{
    /// <summary>
    /// "feature/my branch" becomes "feature-my-branch", and "/wip/" becomes "wip". Inner hyphen
    /// runs stay as they are, and an all-special name gives an empty string.
    /// </summary>
    public static string SanitizeBranchName(string branchName)
    {
        // A regex pattern to match special characters and whitespace
        var specialCharactersPattern = @"[^a-zA-Z0-9\-_.]";

        // Replace all special characters and whitespace with "-"
        var newString = Regex.Replace(branchName, specialCharactersPattern, "-");

        // A regex to match leading and trailing "-"
        var leadingAndTrailingOccurrencesPattern = @"(^-+|-+$)";

        // Replace all leading and trailing "-"
        return Regex.Replace(newString, leadingAndTrailingOccurrencesPattern, "");
    }
}
