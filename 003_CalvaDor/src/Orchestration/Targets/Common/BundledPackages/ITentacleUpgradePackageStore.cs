/*
 * Supplies Tentacle upgrade material: a package stream, single files opened from the bundle, and
 * the Tentacle version. A separate cache contract exposes its directory and a Clean call.
 */
using System.IO;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartPackageInstallation;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Serilog;

namespace CalvaDor.Orchestration.Targets.Common.BundledPackages;

public interface ITentacleUpgradePackageStore
{
    public Stream OpenTentaclePackageStream(ITaskLog taskLog);
    Stream OpenTentacleUpgradeFileStreamFromBundle(string file);

    string GetTentacleVersion();
}

public interface ITentacleUpgradePackageCache
{
    string Directory { get; }
    /// <summary>
    /// Clean logs through a Serilog ILogger rather than a task log.
    /// </summary>
    void Clean(ILogger logger);
}
