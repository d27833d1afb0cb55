/*
 * Fulfils the discovery step injection contract without injecting anything: it returns the planned
 * steps unchanged, as a new array, and ignores the log factories, discovery context and
 * cancellation token.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Core.Orchestration.ServerTasks;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Orchestration.ServerTasks.Deploy.TargetDiscovery;

namespace CalvaDor.ExecutionsV2.Model.TempNoOp;

public class TempNoOpTargetDiscoveryStepInjector : ITargetDiscoveryStepInjector
{
    public async Task<PlannedStep[]> InjectDiscoveryStepsIfRequired(
        ITaskLogFactory taskLogFactory,
        ITaskLogStackFactory taskLogStackFactory,
        IExecutionPlanDiscoveryContext planDiscoveryContext,
        IReadOnlyList<PlannedStep> steps, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
        // ToArray copies the read-only list, so the caller gets an array that holds the same steps
        // in the same order.
        return steps.ToArray();
    }
}
