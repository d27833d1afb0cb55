/*
 * Runs a planned step through the process-execution model. The step is wrapped in a
 * ProcessStepExecution and given props built from the plan, planner and task context. It is
 * started under a cancellation bound to the caller's token. An errored outcome is turned into a
 * thrown exception.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Core.Tasks;
using CalvaDor.ExecutionsV2.Infrastructure.ExecutionProps;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.Executions;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.Orchestration.ServerTasks;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers
{
    public class FROZEN_ProcessStepController: IPlannedStepController
    {
        readonly ITaskLogFactory taskLogFactory;
        readonly IStepExecutionPropsFactory stepExecutionPropsFactory;
        readonly ITaskContext taskContext;

        public FROZEN_ProcessStepController(ITaskLogFactory taskLogFactory, IStepExecutionPropsFactory stepExecutionPropsFactory, ITaskContext taskContext)
        {
            this.taskLogFactory = taskLogFactory;
            this.stepExecutionPropsFactory = stepExecutionPropsFactory;
            this.taskContext = taskContext;
        }
        
        public async Task Execute(ExecutionPlan plan, BaseExecutionPlanner planner, ITaskLog rootTaskLog, PlannedStep step,
            CancellationToken cancellationToken)
        {
            // A fresh StepExecutionId is created on every call, so repeated runs of the same step
            // get distinct ids.
            var stepExecution = new ProcessStepExecution(new StepExecutionId(), step);
            // Props carry no tenant tags, manual inputs or pre-deployment referrals, a new process
            // execution id and an empty events collection. The correlation id is taken from the
            // root task log.
            var props = stepExecutionPropsFactory.Create(
                plan,
                planner,
                taskLogFactory,
                taskContext,
                tenantTags: [],
                manualInputs: null,
                new ProcessExecutionId(),
                executePreDeploymentReferrals: null,
                "Not important".ToSpaceId(),
                new EventsToPublish(),
                rootTaskLog.CorrelationId.ToCorrelationId());
            var executionOutcome = await stepExecution.Start(props, new NonResilientExecutionCancellation(cancellationToken));

            // Errors come back in the outcome rather than as exceptions. Rethrowing them makes a
            // failed step surface to callers as a thrown exception.
            if (executionOutcome.HasError)
            {
                throw executionOutcome.ExecutionError.GetKnownExecutionException();
            }
        }
    }
}
