/*
 * Returns fixed worker display names and never looks at the step, action, target or cancellation
 * it is given.
 */
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.ExecutionsV2.Planning;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers;

namespace CalvaDor.ExecutionsV2.Model;

public class ResilientWorkerNameResolver : IWorkerNameResolver
{
    public async Task<string> WorkerNameForStep(PlannedStep step,
        IExecutionCancellation executionCancellation)
    {
        await Task.CompletedTask;
        // Every step gets the same name.
        return "Worker";
    }

    public async Task<string> WorkerNameForActionAndTarget(PlannedAction action,
        ExecutionsDeploymentTarget targetContext,
        IExecutionCancellation executionCancellation)
    {
        await Task.CompletedTask;
        // Action-and-target callers get "a Worker" instead.
        return "a Worker";
    }
}
