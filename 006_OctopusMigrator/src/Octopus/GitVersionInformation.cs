/*
 * Holds version strings: a fixed local-build default plus assignable branch and package values.
 */
namespace Octopus
{
    static class GitVersionInformation
    {
        public const string DefaultDevelopmentBuildVersion = "0.0.0-local";

        /// <summary>
        /// Unlike the constant above, these static fields can be reassigned at runtime.
        /// </summary>
        public static string BranchName = "tags/2019.2.4";
        public static string NuGetVersion = "2019.2.4";
    }
}
