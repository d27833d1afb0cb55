/*
 * Performs the Tentacle upgrade on one machine according to a target manifest, logging to the task
 * log and taking a cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.Orchestration.ServerTasks;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Core.Model.Machines;
using CalvaDor.Orchestration.Targets.Common.BundledPackages;

namespace CalvaDor.Orchestration.Targets.Tentacles;

public interface ITentacleUpgradeMediator
{
    Task PerformUpgrade(TargetManifest targetManifest, ITaskLog taskLog, Machine machine, CancellationToken cancellationToken);
}
