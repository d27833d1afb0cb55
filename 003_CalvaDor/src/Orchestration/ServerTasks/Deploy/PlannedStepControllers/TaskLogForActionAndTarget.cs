/*
 * Supplies the worker check used by the base task-log builder. Inside a unit of work it takes the
 * "ProcessStepExecution" handler resolver and hands it, with the plan, action, target and
 * cancellation, to the base class's WillExecuteOnAWorker.
 */
using Autofac.Features.Indexed;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Core.Features.Tags;
using Octopus.Core.Infrastructure.UnitsOfWork;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Variables;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers
{
    public class TaskLogForActionAndTarget : BaseTaskLogForActionAndTarget
    {
        private readonly IUnitOfWorkExecutor unitOfWorkExecutor;

        public TaskLogForActionAndTarget(
            IUnitOfWorkExecutor unitOfWorkExecutor,
            ITaskLogFactory taskLogFactory,
            BaseTagTesterFactory tagTesterFactory) : base(taskLogFactory, tagTesterFactory)
        {
            this.unitOfWorkExecutor = unitOfWorkExecutor;
        }

        protected override async Task<bool> WillExecuteOnWorker(ExecutionPlan plan, PlannedAction action, ExecutionsDeploymentTarget targetContext, IExecutionCancellation executionCancellation)
        {
            return await unitOfWorkExecutor.Execute<IIndex<string, IActionHandlerResolver>, bool>(async (actionHandlerResolverFactory, _) =>
            {
                // The keyed resolver is passed on as is; no handler is resolved here.
                var actionHandler = actionHandlerResolverFactory["ProcessStepExecution"];
                return await WillExecuteOnAWorker(actionHandler, plan, action, targetContext, executionCancellation);
            }, executionCancellation.OperationCancellationToken, nameof(WillExecuteOnWorker));
        }
    }
}
