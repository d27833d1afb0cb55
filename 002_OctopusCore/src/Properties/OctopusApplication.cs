/*
 * Holds process-wide facts about the running build and host, read from assembly attributes and
 * environment variables. Version values chain together: the semantic version info gives the NuGet
 * version string, which is parsed into a version object and then formatted back to a string. The
 * branch flags come from the same version info. The thread pool settings are properties rather
 * than fields, so they reread the environment on each access.
 */
using System.Reflection;
using Microsoft.Extensions.Hosting;
using NuGet.Versioning;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Licensing;
using Octopus.Core.Versioning;
using Octopus.Shared.Util;
using Octopus.Versioning;

namespace Octopus.Core.Properties;

public static class OctopusApplication
{
    public static readonly string InformationalVersion = typeof(OctopusApplication).Assembly.GetInformationalVersion();

    /// <summary>
    /// Declared before the version and branch fields because static field initializers run in
    /// textual order, and those fields read this one.
    /// </summary>
    public static readonly SemanticVersionInfo SemanticVersionInfo = new(typeof(OctopusApplication).Assembly);

    public static readonly string NuGetVersion = SemanticVersionInfo.NuGetVersion;

    public static readonly IVersion Version = VersionFactory.CreateSemanticVersion(NuGetVersion);

    public static readonly string VersionString = Version.ToString();

    public static readonly bool IsRunningInContainer = string.Equals(Environment.GetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER"), "true", StringComparison.OrdinalIgnoreCase);

    public static readonly bool IsInDevelopment = string.Equals(Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT"), Environments.Development, StringComparison.OrdinalIgnoreCase);

    public static readonly string[] EnvironmentInformation =
            new[] { $"IsRunningInContainer: {IsRunningInContainer}", $"MinimumThreadPoolCount: {ThreadPoolMinimumWorkerThreads}", $"MinimumCompletionPortThreads: {ThreadPoolMinimumCompletionPortThreads}" }
            .Concat(EnvironmentHelper.SafelyGetEnvironmentInformation()).ToArray();

    /// <summary>
    /// The environment value wins; otherwise the result is 100 per processor with the count clamped
    /// to between 2 and 6. For example, 1 processor gives 200, 4 give 400 and 16 give 600.
    /// </summary>
    public static int ThreadPoolMinimumWorkerThreads =>
        EnvironmentVariables.TryGet<int>("OCTOPUS__ThreadPool__MinimumWorkerThreads") ?? 100 * Environment.ProcessorCount.Clamp(2, 6);

    public static int ThreadPoolMinimumCompletionPortThreads =>
        EnvironmentVariables.TryGet<int>("OCTOPUS__ThreadPool__MinimumCompletionPortThreads") ?? 100 * Environment.ProcessorCount.Clamp(2, 6);

    /// <summary>
    /// Unlike the minimums, this has no fallback, so it is null when the variable supplies no
    /// value.
    /// </summary>
    public static int? ThreadPoolMaximumWorkerThreads
        => EnvironmentVariables.TryGet<int>("OCTOPUS__ThreadPool__MaximumWorkerThreads");

    public static int? ThreadPoolMaximumCompletionPortThreads
        => EnvironmentVariables.TryGet<int>("OCTOPUS__ThreadPool__MaximumCompletionPortThreads");

    public static readonly bool IsMasterBranch = SourceBranchName.Equals("master", StringComparison.OrdinalIgnoreCase);

    public static readonly bool IsReleaseBranch = SourceBranchName.StartsWith("release", StringComparison.OrdinalIgnoreCase);

    public static readonly bool IsReleasableBranch = IsMasterBranch || IsReleaseBranch;

    public static string SourceBranchName => SemanticVersionInfo.BranchName;

    public static readonly string EntryExecutable = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName ?? "<unknown>";

    public static DateTime GetRunningVersionBuildDateTimeUtc()
    {
        // Expects the text in the RFC1123 "R" pattern under the invariant culture; a missing
        // attribute or any other format throws.
        return DateTime.ParseExact(typeof(OctopusApplication).Assembly.GetCustomAttribute<AssemblyLastCommitDateAttribute>()!.LastCommitDateTimeUtc, "R",
            System.Globalization.CultureInfo.InvariantCulture);
    }
}
