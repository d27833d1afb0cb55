/*
 * Supplies the per-dependency details an acquisition needs: extra variables fetched
 * asynchronously, process keys, and a description written against a task log.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Packages;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Variables;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire
{
    public interface IDependencyAcquisitionDetailsProvider
    {
        Task<Dictionary<string, PropertyValue>> GetAdditionalVariables(ITaskLog log, CancellationToken cancellationToken);
        /// <summary>
        /// The key depends on the machine and on the download-location flag.
        /// </summary>
        string GetProcessKey(MachineRequiringPackage machineRequiringPackage,  bool downloadOnDeploymentTarget);
        string GetProcessKeyForCalvaDor();
        string GetDependencyDescription(ITaskLog deploymentTargetTaskLog);
    }
}
