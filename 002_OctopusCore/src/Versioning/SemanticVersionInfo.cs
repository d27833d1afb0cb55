using System.Reflection;
using System.Text.RegularExpressions;
using Octopus.Versioning.Semver;

namespace Octopus.Core.Versioning;

/// <summary>
/// The version an assembly was built as, read from its informational version: the part before '+'
/// is the package (NuGet) version; the build metadata after '+' may carry "Branch.{name}.Sha.{sha}".
/// </summary>
public class SemanticVersionInfo
{
    static readonly Regex BranchAndSha = new(@"(^|\.)Branch\.(?<branch>.+?)(\.Sha\.(?<sha>[0-9A-Za-z]+))?$", RegexOptions.CultureInvariant);

    public SemanticVersionInfo(Assembly assembly)
        : this(assembly.GetInformationalVersion())
    {
    }

    public SemanticVersionInfo(string informationalVersion)
    {
        InformationalVersion = informationalVersion;

        var plus = informationalVersion.IndexOf('+');
        NuGetVersion = plus < 0 ? informationalVersion : informationalVersion[..plus];
        var metadata = plus < 0 ? string.Empty : informationalVersion[(plus + 1)..];

        SemanticVersion = new SemanticVersion(NuGetVersion);
        MajorMinorPatch = $"{SemanticVersion.Major}.{SemanticVersion.Minor}.{SemanticVersion.Patch}";

        var match = BranchAndSha.Match(metadata);
        BranchName = match.Success ? match.Groups["branch"].Value : string.Empty;
        Sha = match.Success && match.Groups["sha"].Success ? match.Groups["sha"].Value : string.Empty;
    }

    public string InformationalVersion { get; }
    public string NuGetVersion { get; }
    public SemanticVersion SemanticVersion { get; }
    public string MajorMinorPatch { get; }
    public string BranchName { get; }
    public string Sha { get; }

    /// <summary>
    /// A build with a pre-release label (anything after '-') is an early access build.
    /// </summary>
    public bool IsEarlyAccessProgram() => !string.IsNullOrEmpty(SemanticVersion.Release);
}
