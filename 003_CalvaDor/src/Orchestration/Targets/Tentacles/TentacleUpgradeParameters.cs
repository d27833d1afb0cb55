/*
 * Carries one upgrade's inputs from the factory to the mediator. These are the install id that
 * keys every follow-up call, the version to wait for, the target framework and the installer file
 * names. WindowsUpgraderFileName is null on non-Windows machines.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Model.Machines;
using Octopus.Core.Tasks;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Orchestration.Targets.Common.BundledPackages;
using CalvaDor.Orchestration.Targets.Tasks;
using Octopus.Shared.Util;
using Octopus.Time;

namespace CalvaDor.Orchestration.Targets.Tentacles
{
    public record TentacleUpgradeParameters(string InstallId, string ExpectedVersion, SupportedTentacleDotNetVersion TargetDotNetVersion, string UpgradeFileName, string? WindowsUpgraderFileName);
}
