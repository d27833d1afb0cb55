/*
 * Declares three ways to turn a set of deployment targets into variable declarations. One is
 * asynchronous and also takes an environment id; the other two are synchronous and take only the
 * targets.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Machines.DeploymentTargets;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using Octopus.Variables;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Manifest
{
    public interface IMachineVariableCollector
    {
        Task<IReadOnlyCollection<VariableDeclaration>> CollectMachineScopedVariables(
            IEnumerable<DeploymentTarget> environmentMachines,
            DeploymentEnvironmentId environmentId,
            CancellationToken cancellationToken);

        /// <summary>
        /// This returns a single declaration for the whole set of targets, whereas the by-role
        /// method returns a collection.
        /// </summary>
        VariableDeclaration CollectMachines(IEnumerable<DeploymentTarget> environmentMachines);

        IReadOnlyCollection<VariableDeclaration> CollectMachineByRoleVariables(IEnumerable<DeploymentTarget> environmentMachines);
    }
}
