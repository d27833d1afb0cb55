/*
 * Builds the parameters for one Tentacle upgrade from the machine's reported OS, architecture and
 * current .NET runtime. The install id is a UTC timestamp plus a random suffix. On Windows, the
 * target framework follows the runtime description the Tentacle reports. The installer and
 * upgrader file names are then picked from fixed names by OS, ARM and bitness. The machine and log
 * are fixed at construction, so each factory instance serves a single machine.
 */
using Octopus.Core.Model.Machines;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Shared.Util;
using Octopus.Time;

namespace CalvaDor.Orchestration.Targets.Tentacles
{
    public class TentacleUpgradeParametersFactory
    {
        private readonly IClock clock;
        private readonly Machine machine;
        private readonly ITaskLog taskLog;
        public TentacleUpgradeParametersFactory(IClock clock, Machine machine, ITaskLog taskLog)
        {
            this.clock = clock;
            this.machine = machine;
            this.taskLog = taskLog;
        }

        public TentacleUpgradeParameters GetUpgradeParameters(string expectedTentacleVersion, TentacleVersionInfo currentVersion)
        {
            // the Id is a combination of a UTC timestamp plus a random string
            var installId = GenerateInstallId();
            // Non-Windows machines always target .NET, whatever runtime they currently report.
            var targetDotNetVersion = SupportedTentacleDotNetVersion.Net;
            string? windowsTentacleUpgrader = null;

            if (machine.IsWindows())
            {
                // A null or unrecognised description falls back to .NET Framework, so an older
                // Windows Tentacle keeps its framework.
                var fromDescription = GetSupportedVersionFromDescription(currentVersion!.DotNetDescription);

                targetDotNetVersion = fromDescription;
                // Set only on Windows; elsewhere it stays null.
                windowsTentacleUpgrader = GetWindowsTentacleUpgraderFilename(fromDescription);
            }

            var tentacleUpgradeFileName = GetTentacleUpgradeFileName(targetDotNetVersion);
            return new TentacleUpgradeParameters(installId,
                                                 expectedTentacleVersion,
                                                 targetDotNetVersion,
                                                 tentacleUpgradeFileName,
                                                 windowsTentacleUpgrader);
        }

        string GenerateInstallId()
        {
            // 14 timestamp digits, a hyphen and 5 random characters give a 20-character id. Two
            // ids from the same second differ only in the random part.
            return clock.GetUtcTime().DateTime.ToString("yyyyMMddHHmmss") + "-" + RandomStringGenerator.Generate(5);
        }

        public string GetTentacleUpgradeFileName(SupportedTentacleDotNetVersion targetFramework)
        {
            if (machine.IsWindows())
            {
                // Any framework value other than Net selects the .NET Framework MSI.
                return targetFramework switch
                {
                    SupportedTentacleDotNetVersion.Net => GetWinNetMsiName(),
                    _ => GetWinNetFrameworkMsiName()
                };
            }

            // Checks run in the order Windows, Linux, Mac. Non-ARM Linux gets the x64 archive
            // regardless of bitness, and Mac always gets the x64 archive.
            if (machine.IsLinux()) return machine.IsArm() ? GetLinuxNetInstallerName() : "tentacle-net8.0-linux-x64.tar.gz";
            if (machine.IsMac()) return "tentacle-net8.0-osx-x64.tar.gz";

            // If we don't know which OS the Machine is running on, default to 64-bit Linux to avoid breaking agent-based deployments running on Mac/Unix
            taskLog.Warn($"Could not determine the operating system of {machine.Name}. OperatingSystem: {machine.OperatingSystem}; Architecture: {machine.Architecture}; ShellName: {machine.ShellName}. Defaulting to Linux (x64)");

            return "tentacle-net8.0-linux-x64.tar.gz";
        }

        string GetLinuxNetInstallerName()
        {
            return machine.Is64Bit() switch
            {
                true => "tentacle-net8.0-linux-arm64.tar.gz",
                false => "tentacle-net8.0-linux-arm.tar.gz"
            };
        }

        string GetWinNetFrameworkMsiName()
        {
            return machine.Is64Bit() switch
            {
                true => "Octopus.Tentacle-x64.msi",
                false => "Octopus.Tentacle.msi"
            };
        }

        string GetWinNetMsiName()
        {
            return machine.Is64Bit() switch
            {
                true => "Octopus.Tentacle-net8.0-win-x64.msi",
                false => "Octopus.Tentacle-net8.0-win-x86.msi"
            };
        }

        /// <summary>
        /// Only the .NET target gets an architecture-specific upgrader; .NET Framework uses one
        /// name for both bitnesses.
        /// </summary>
        string GetWindowsTentacleUpgraderFilename(SupportedTentacleDotNetVersion targetFramework)
        {
            if (targetFramework == SupportedTentacleDotNetVersion.Net)
                return $"Octopus.Tentacle.Upgrader-net8.0-win-{(machine.Is64Bit() ? "x64" : "x86")}.exe";

            return "Octopus.Tentacle.Upgrader.exe";
        }

        /// <summary>
        /// Requires a non-null description that DotNetFrameworkDescriptions recognises as .NET 5 or
        /// later; anything else maps to NetFramework.
        /// </summary>
        public static SupportedTentacleDotNetVersion GetSupportedVersionFromDescription(string? description)
        {
            if (description != null && DotNetFrameworkDescriptions.IsNet5OrLater(description)) return SupportedTentacleDotNetVersion.Net;
            return SupportedTentacleDotNetVersion.NetFramework;
        }
    }
}
