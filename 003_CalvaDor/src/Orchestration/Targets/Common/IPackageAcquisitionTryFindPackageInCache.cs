/*
 * Tries to find the stored package in a package cache through the acquisition service and returns
 * an IVersionedPackage, with logging to the task log.
 */
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Core.Packages;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;

namespace CalvaDor.Orchestration.Targets.Common;

public interface IPackageAcquisitionTryFindPackageInCache
{
    Task<IVersionedPackage> Execute(
        StoredPackage packageToPush, 
        IPackageAcquisitionService execs, 
        ITaskLog taskLog, 
        CancellationToken cancellationToken);
}
