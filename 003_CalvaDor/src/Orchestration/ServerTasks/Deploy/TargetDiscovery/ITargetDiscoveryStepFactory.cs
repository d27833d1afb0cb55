/*
 * Tries to create a discovery step for one planned action within a planned step, using the Try
 * pattern: the bool result says whether the out step was produced.
 */
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Core.Orchestration.ServerTasks;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.TargetDiscovery
{
    public interface ITargetDiscoveryStepFactory
    {
        /// <summary>
        /// Both log factories are passed in with each call.
        /// </summary>
        bool TryCreateTargetDiscoveryStep(
            ITaskLogFactory taskLogFactory,
            ITaskLogStackFactory taskLogStackFactory,
            IExecutionPlanDiscoveryContext planDiscoveryContext,
            IDeploymentTargetTypeProvider deploymentTargetType,
            PlannedStep plannedStep,
            PlannedAction actionForDiscovery,
            out PlannedStep discoveryStep);
    }
}
