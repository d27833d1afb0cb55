/*
 * Stages one dependency for one machine and returns the resulting StagedPackage, using a
 * downloader and an acquisition context handed in by the caller.
 */
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.ExecutionsV2.Model.Planning;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.Orchestration.ServerTasks;
using Octopus.Core.Packages;
using StagedPackage = Octopus.Core.Packages.StagedPackage;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire
{
    public interface IOfflineDropMachinePackageAcquirer
    {
        /// <summary>
        /// Logging goes to the task log passed for the deployment target.
        /// </summary>
        Task<StagedPackage> Acquire(ExecutionsMachine machine, ITaskLog deploymentTargetTaskLog, DependencyIdentity dependencyIdentity, IDeploymentPackageDownloader deploymentPackageDownloader, PackageAcquisitionContext packageAcquisitionContext, CancellationToken cancellationToken);
    }
}
