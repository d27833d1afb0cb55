/*
 * Chooses the task log an action writes to when it runs against a deployment target.
 * GetTaskLogForActionAndTarget reuses the target's own log when the step has a single action for
 * that target. Otherwise it plans a child block under the target's log, and the block's title
 * names the worker when the action will run on one. Subclasses decide that through
 * WillExecuteOnWorker, and WillExecuteOnAWorker is a helper that works it out from the resolved
 * action handler and the action's variables.
 */
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Core.Orchestration;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using Octopus.Variables;
using Octopus.Core.Model.Variables;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers
{
    public abstract class BaseTaskLogForActionAndTarget : ITaskLogForActionAndTarget
    {
        protected abstract Task<bool> WillExecuteOnWorker(ExecutionPlan plan,
            PlannedAction action,
            ExecutionsDeploymentTarget targetContext,
            IExecutionCancellation executionCancellation);

        private readonly ITaskLogFactory taskLogFactory;
        private readonly BaseTagTesterFactory tagTesterFactory;

        protected BaseTaskLogForActionAndTarget(ITaskLogFactory taskLogFactory, BaseTagTesterFactory tagTesterFactory)
        {
            this.taskLogFactory = taskLogFactory;
            this.tagTesterFactory = tagTesterFactory;
        }

        public async Task<ITaskLog> GetTaskLogForActionAndTarget(ExecutionPlan plan, PlannedStep step, PlannedAction action,
            ExecutionsDeploymentTarget targetContext, ITaskLog taskLogForTarget, string workerName,
            IExecutionCancellation executionCancellation)
        {
            // When the step has one action for this target, no nested block is made and the action
            // logs straight into the target's log. targetContext may be null, in which case a null
            // id is passed.
            if (step.HasSingleActionForDeploymentTarget(targetContext?.Id))
            {
                return taskLogForTarget;
            }

            // The worker check runs only on this multi-action path, because its one use is the
            // block title.
            var executeOnAWorker = await WillExecuteOnWorker(plan, action, targetContext, executionCancellation);
            
            return taskLogFactory.PlanFutureBlock(taskLogForTarget,
                GetTaskLogTitle(action, workerName, executeOnAWorker));
        }

        protected async Task<bool> WillExecuteOnAWorker(IActionHandlerResolver actionHandlerResolver,
            ExecutionPlan plan,
            PlannedAction action,
            ExecutionsDeploymentTarget targetContext,
            IExecutionCancellation executionCancellation)
        {
            // The handler lookup receives the execution's operation cancellation token.
            var actionHandler = await  actionHandlerResolver.Resolve(action, executionCancellation.OperationCancellationToken);
            // The variables come from the plan manifest's definitions for this action and target,
            // wrapped in an immutable dictionary. The call hands back a result and an exception as
            // a pair instead of throwing.
            var (executeOnAWorker, exception) = action.WillExecuteOnAWorker(
                actionHandler,
                targetContext, 
                new ImmutableVariableDictionary(plan.Manifest.GetVariableDefinitions(tagTesterFactory, action, targetContext)));
            // A returned exception is thrown here, so the caller sees a failure instead of a false
            // result.
            return exception == null ? executeOnAWorker : throw exception;
        }

        protected static string GetTaskLogTitle(PlannedAction action, string workerName, bool executeOnAWorker)
        {
            // For example, action "Deploy web" on worker "W1" gives "Deploy web (on W1)". When the
            // action is not on a worker, the title is just the action name.
            return action.Name + (executeOnAWorker ? " (on " + workerName + ")" : "");
        }
    }
}
