/*
 * Holds fixed branch name and NuGet version strings as static fields.
 */
namespace Octopus
{
    internal static class GitVersionInformation
    {
       public static string BranchName = "master";
       public static string NuGetVersion = "3.15.6";
    }
}
