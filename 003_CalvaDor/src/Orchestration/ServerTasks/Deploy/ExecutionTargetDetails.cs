/*
 * Describes the machine an execution runs on: its operating system name and version, its
 * architecture, and whether it supports setsid and which bootstrapper it uses. It answers which OS
 * family the machine belongs to. The static Linux architecture map is used by
 * ResolveTargetPlatform to pick a runtime platform string.
 */
using Octopus.Core.Model.Environments;
using Octopus.Versioning.Semver;

namespace CalvaDor.Orchestration.ServerTasks.Deploy;

public class ExecutionTargetDetails
{
    /// <summary>
    /// Keys use the dictionary's default comparer, so they are matched exactly and
    /// case-sensitively. An architecture that is not listed falls back to linux-x64 in
    /// ResolveTargetPlatform.
    /// </summary>
    public static IDictionary<string, string> LinuxArchitecturePlatformMap = new Dictionary<string, string>()
    {
        { "aarch64", "linux-arm64" },
        { "arm64", "linux-arm64" },
        { "armv6l", "linux-arm" },
        { "armv7l", "linux-arm" },
        { "x86_64", "linux-x64" }
    };

    /// <summary>
    /// The version exists only when both parts are set, with patch fixed at 0. For example, major
    /// 10 and minor 15 give 10.15.0, and a missing minor gives null.
    /// </summary>
    public SemanticVersion? OperatingSystemVersion
    {
        get
        {
            if (OperatingSystemMajorVersion.HasValue && OperatingSystemMinorVersion.HasValue)
                return new SemanticVersion(OperatingSystemMajorVersion.Value, OperatingSystemMinorVersion.Value, 0);
            return null;
        }
    }

    public int? OperatingSystemMajorVersion { get; private set; }
    public int? OperatingSystemMinorVersion { get; private set; }

    /// <summary>
    /// The only way to set the version parts, which keeps them assigned together.
    /// </summary>
    public void SetOperatingSystemVersion(int majorVersion, int minorVersion)
    {
        OperatingSystemMajorVersion = majorVersion;
        OperatingSystemMinorVersion = minorVersion;
    }

    public string? OperatingSystemName { get; set; }
    public string? Architecture { get; set; }
    public bool SupportsSetSid { get; set; }
    public string? BootstrapperName { get; set; }

    /// <summary>
    /// An unknown version is passed on as an empty string rather than null.
    /// </summary>
    public string GetDeprecationWarning()
    {
        return OperatingSystemDeprecationCheck.GetDeprecationWarning(OperatingSystemName,  OperatingSystemVersion?.ToString() ?? "");
    }
    
    /// <summary>
    /// Linux and Mac require an exact, case-insensitive name ("Linux", "Darwin"). Windows matches
    /// any name that contains "Windows", such as "Microsoft Windows Server".
    /// </summary>
    public bool IsLinux => !string.IsNullOrWhiteSpace(OperatingSystemName) && OperatingSystemName.Equals("Linux", StringComparison.OrdinalIgnoreCase);
    public bool IsWindows => !string.IsNullOrWhiteSpace(OperatingSystemName) && OperatingSystemName.Contains("Windows", StringComparison.OrdinalIgnoreCase);
    public bool IsMac => !string.IsNullOrWhiteSpace(OperatingSystemName) && OperatingSystemName.Equals("Darwin", StringComparison.InvariantCultureIgnoreCase);
    
}
