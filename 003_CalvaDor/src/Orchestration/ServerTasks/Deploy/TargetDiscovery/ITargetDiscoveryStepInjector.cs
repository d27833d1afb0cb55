/*
 * Asynchronously returns the step array to run in place of the read-only step list passed in,
 * adding discovery steps where required, using the given log factories and discovery context.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Core.Orchestration.ServerTasks;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.TargetDiscovery
{
    public interface ITargetDiscoveryStepInjector
    {
        Task<PlannedStep[]> InjectDiscoveryStepsIfRequired(
            ITaskLogFactory taskLogFactory,
            ITaskLogStackFactory taskLogStackFactory,
            IExecutionPlanDiscoveryContext planDiscoveryContext,
            IReadOnlyList<PlannedStep> steps,
            CancellationToken cancellationToken);
    }
}
