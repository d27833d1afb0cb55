/*
 * Resolves, asynchronously, which machines need a given dependency for one action of a deployment
 * plan, considering only the package identities the caller passes in.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.Model.Packages;
using Octopus.Core.Model.Variables;
using Octopus.Core.Packages;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition;
using CalvaDor.ExecutionsV2.Model.Process;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire
{
    public interface IDeploymentDependencyMachineProvider
    {
        /// <summary>
        /// The action's variables arrive as an ImmutableVariableDictionary alongside the action
        /// they belong to.
        /// </summary>
        Task<ICollection<IMachineRequiringPackage>> GetMachinesRequiringPackage(ExecutionPlan deploymentPlan, ExecutionAction action, ImmutableVariableDictionary actionVariables, List<PackageIdentity> packagesIdsToConsiderForAcquisition, DependencyIdentity identity, ITaskLog taskLog, CancellationToken cancellationToken);
    }
}
