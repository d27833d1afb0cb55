/*
 * File names of Tentacle installers: tar.gz archives for Linux and macOS, and MSI files for
 * Windows in both .NET Framework and .NET 8 builds.
 */
namespace CalvaDor.Orchestration.Targets.Tentacles;

public static class TentacleInstallationFileName
{
    public const string NetLinuxX64 = "tentacle-net8.0-linux-x64.tar.gz";
    public const string NetLinuxArmX86 = "tentacle-net8.0-linux-arm.tar.gz";
    public const string NetLinuxArmX64 = "tentacle-net8.0-linux-arm64.tar.gz";
    /// <summary>
    /// The .NET Framework installer names carry no runtime tag, unlike the net8.0 names.
    /// </summary>
    public const string NetFrameworkWinX86 = "Octopus.Tentacle.msi";
    public const string NetFrameworkWinX64 = "Octopus.Tentacle-x64.msi";
    public const string NetWinX86 = "Octopus.Tentacle-net8.0-win-x86.msi";
    public const string NetWinX64 = "Octopus.Tentacle-net8.0-win-x64.msi";
    public const string NetOsxX64 = "tentacle-net8.0-osx-x64.tar.gz";
}
