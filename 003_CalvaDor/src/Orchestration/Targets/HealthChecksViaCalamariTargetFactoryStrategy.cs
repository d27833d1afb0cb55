/*
 * Creates HealthChecksViaCalamariTarget instances for endpoints whose deployment target type is
 * listed by any registered target type provider. Supports decides whether the strategy applies,
 * and CreateTarget builds a fresh target on each call, handing over the task context and the
 * shared services held here.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Configuration;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Machines.Endpoints;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;
using Octopus.Core.Tasks;
using Octopus.Extensibility.Actions.Extensions.Orchestration;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution;
using CalvaDor.Orchestration.ServerTasks.Deploy.Manifest;

namespace CalvaDor.Orchestration.Targets
{
    public class HealthChecksViaCalamariTargetFactoryStrategy : ITargetFactoryStrategy
    {
        readonly ITaskContext context;
        readonly IEnumerable<IDeploymentTargetTypesProvider> deploymentTargetTypeProviders;
        readonly AdHocActionHandlerExecution adHocActionHandlerExecution;
        readonly IMachineVariableCollector machineVariableCollector;
        readonly IKeyValueStore keyValueStore;

        public HealthChecksViaCalamariTargetFactoryStrategy(ITaskContext context, 
                                          IEnumerable<IDeploymentTargetTypesProvider> deploymentTargetTypeProviders, 
                                          AdHocActionHandlerExecution adHocActionHandlerExecution, 
                                          IMachineVariableCollector machineVariableCollector,
                                          IKeyValueStore keyValueStore)
        {
            this.context = context;
            this.deploymentTargetTypeProviders = deploymentTargetTypeProviders;
            this.adHocActionHandlerExecution = adHocActionHandlerExecution;
            this.machineVariableCollector = machineVariableCollector;
            this.keyValueStore = keyValueStore;
        }

        /// <summary>
        /// The machine is cast with as, so a Machine that is not a DeploymentTarget reaches the
        /// target as null; the target reads the endpoint from the machine itself.
        /// </summary>
        public ITarget CreateTarget(Endpoint endpoint, Machine machine)
        {
            return new HealthChecksViaCalamariTarget(context, machine as DeploymentTarget, deploymentTargetTypeProviders, adHocActionHandlerExecution, machineVariableCollector, keyValueStore);
        }

        public bool Supports(Endpoint endpoint)
        {
            // Matches on the endpoint's target type only: the result is true as soon as one
            // provider lists that type and false when there are no providers.
            return deploymentTargetTypeProviders.Any(p => p.DeploymentTargetTypes.Contains(endpoint.DeploymentTargetType));
        }
    }
}
