/*
 * Starts an Argo CD application health check by creating an interruption through a service that
 * the unit-of-work executor resolves and runs. The deployment then waits on that interruption.
 * StartInternal logs the start, builds the interruption variables, and passes the space, action,
 * correlation, task, project, environment, tenant and execution ids to CreateInterruption. When an
 * id comes back, it is written into the action context and the task context is paused. The
 * resumption execution later looks for the same "InterruptionId" key. Message handling is not part
 * of this flow.
 */
using System;
using System.Threading.Tasks;
using NServiceBus;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.MessageContracts.ServiceBus.ArgoCD;
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Core.ExecutionsV2.ServerTasks;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.Executions.Ids;
using CalvaDor.ExecutionsV2.Model.ServerTasks;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.Orchestration.ServerTasks.Deploy;

namespace CalvaDor.ExecutionsV2.Model.Executions.ArgoCD
{
    public class ServiceBasedVerifyArgoCDApplicationHealthyActionHandlerExecution : BaseVerifyArgoCDApplicationHealthyActionHandlerExecution
    {
        private readonly IUnitOfWorkExecutor unitOfWorkExecutor;
        /// <summary>
        /// The resumption execution tests for this key in ShouldResume and reads it in
        /// StartInternal using the literal "InterruptionId", so both must keep the same text or
        /// resumption stops.
        /// </summary>
        private const string InterruptionIdKey = "InterruptionId";

        public ServiceBasedVerifyArgoCDApplicationHealthyActionHandlerExecution(
            Guid id,
            IUnitOfWorkExecutor unitOfWorkExecutor
        ) : base(id)
        {
            this.unitOfWorkExecutor = unitOfWorkExecutor;
        }

        protected override async Task<ExecutionOutcome> StartInternal(DispatcherExecutionProps props,
            IExecutionCancellation executionCancellation)
        {
            LogOnStart(props);

            var interruptionVariables = GetVariables(props);

            // The executor resolves the interruption service and invokes the lambda with a
            // cancellation token derived from the operation token; the last argument labels the
            // unit of work.
            await unitOfWorkExecutor.Execute<InterruptionCreationForArgoCDApplicationSyncService>(
                async (interruptionService, ct) =>
                {
                    var interruptionId = await interruptionService.CreateInterruption(
                        props.StepExecutionProps.DeploymentPlan.Execution.SpaceId,
                        props.ActionCommand.Action.ActionId,
                        props.ActionCommand.Action.Name,
                        props.InContextCorrelationId,
                        props.ServerTaskId.Value,
                        props.ExecutionPlan.ProjectId,
                        props.StepExecutionProps.DeploymentPlan.Environment.Id,
                        props.ExecutionPlan.Tenant?.Id,
                        props.ExecutionPlan.Execution.Id.Value,
                        interruptionVariables,
                        ct);

                    // A null id means no interruption was created: nothing is stored, the task is
                    // not paused, and the step simply completes.
                    if (interruptionId != null)
                    {
                        // The id is written before pausing so that the context already holds the
                        // key when the step is later resumed.
                        props.ActionCommand.Action.Context[InterruptionIdKey] = interruptionId;
                        props.StepExecutionProps.TaskContext.Pause();
                    }
                },
                executionCancellation.OperationCancellationToken,
                "StartInternal");

            // Complete is returned whether or not an interruption was made; any waiting is carried
            // by the paused task context, not by this outcome.
            return ExecutionOutcome.Complete();
        }

        protected override async Task<ExecutionOutcome> HandleInternal(DispatcherExecutionProps props, IMessage message,
            IExecutionCancellation executionCancellation)
        {
            await Task.CompletedTask;
            // Every message-handling call throws, because this execution only does its work in
            // StartInternal.
            throw new NotSupportedException(
                "This component should only be used in the V1 pipeline and does not support message handling.");
        }
    }
}
