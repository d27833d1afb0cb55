/*
 * Pushes a stored package to the agent in full through the acquisition service and returns the
 * resulting versioned package.
 */
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Core.Packages;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;

namespace CalvaDor.Orchestration.Targets.Common;

public interface IPackageAcquisitionPushEntirePackage
{
    Task<IVersionedPackage> Execute(StoredPackage packageToPush,
        IPackageAcquisitionService execs,
        ITaskLog taskLog,
        CancellationToken cancellationToken);
}
