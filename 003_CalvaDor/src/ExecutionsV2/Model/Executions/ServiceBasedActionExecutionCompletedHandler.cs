/*
 * Handles completion of a planned action by publishing it through the injected
 * IActionEventPublisher, forwarding the plan, the failure flag, the action and the root task log.
 * The publish call runs inside ExecutionOutcome.CreateOutcomeForNonResilientExecutionAsync. That
 * wrapper receives the caller's cancellation token, supplies the token the publisher sees, and
 * produces the outcome this handler returns.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Planning;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers;

namespace CalvaDor.ExecutionsV2.Model.Executions
{
    public class ServiceBasedActionExecutionCompletedHandler : IActionExecutionCompletedHandler
    {
        private readonly IActionEventPublisher actionEventPublisher;

        public ServiceBasedActionExecutionCompletedHandler(IActionEventPublisher actionEventPublisher)
        {
            this.actionEventPublisher = actionEventPublisher;
        }

        public async Task<ExecutionOutcome> Handle(ExecutionPlan executionPlan,
            bool executionHasFailed,
            PlannedAction plannedAction,
            ITaskLog rootTaskLog,
            CancellationToken cancellationToken)
        {
            return await ExecutionOutcome.CreateOutcomeForNonResilientExecutionAsync(
                async ct =>
                {
                    await actionEventPublisher.Publish(executionPlan, executionHasFailed, plannedAction, rootTaskLog, ct);
                },
                cancellationToken);
        }
    }
}
