/*
 * Specialises the base task-log helper by answering whether an action on a given target runs on a
 * worker. The answer comes from the base class's WillExecuteOnAWorker, which receives the injected
 * action handler resolver; the task log and tag tester factories go straight to the base
 * constructor.
 */
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.ExecutionsV2.Planning;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch;
using CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers;
using Octopus.Variables;

namespace CalvaDor.ExecutionsV2.Model;

internal class ResilientTaskLogForActionAndTarget : BaseTaskLogForActionAndTarget
{
    /// <summary>
    /// Held only to pass into the base helper on each check.
    /// </summary>
    private readonly IActionHandlerResolver actionHandlerResolver;

    public ResilientTaskLogForActionAndTarget(ITaskLogFactory taskLogFactory,
        IActionHandlerResolver actionHandlerResolver,
        BaseTagTesterFactory tagTesterFactory) : base(taskLogFactory, tagTesterFactory)
    {
        this.actionHandlerResolver = actionHandlerResolver;
    }

    protected override async Task<bool> WillExecuteOnWorker(ExecutionPlan plan,
        PlannedAction action,
        ExecutionsDeploymentTarget targetContext,
        IExecutionCancellation executionCancellation)
    {
        // Plan, action, target and cancellation are passed through unchanged; only the resolver is
        // added.
        return await WillExecuteOnAWorker(actionHandlerResolver, plan, action, targetContext, executionCancellation);
    }
}
