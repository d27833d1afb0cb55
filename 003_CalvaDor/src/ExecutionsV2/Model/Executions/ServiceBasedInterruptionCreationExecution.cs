/*
 * Creates a manual-intervention interruption for the current action and records its id where a
 * later wait step can find it. StartInternal logs, gathers the interruption variables, then opens
 * one unit of work whose lambda parameters (stores, mediator, logger, token) are supplied by the
 * executor. Inside that unit of work it builds the creation service, creates the interruption and
 * writes the returned id into the action's context under "InterruptionId". When the action has no
 * deployment target it also pauses the task context. Message handling is not supported and always
 * throws.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.MessageContracts.ServiceBus;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using Serilog;

namespace CalvaDor.ExecutionsV2.Model.Executions;

public class ServiceBasedInterruptionCreationExecution : BaseInterruptionCreationExecution
{
    readonly IUnitOfWorkExecutor unitOfWorkExecutor;
    readonly IIdAllocator idAllocator;
    readonly ITaskLogFactory taskLogFactory;
    /// <summary>
    /// Must stay equal to the key in ServiceBasedWaitForInterruptionExecution, which reads the id
    /// back from the same action context; if the two differ, the wait step cannot find the
    /// interruption.
    /// </summary>
    const string InterruptionIdKey = "InterruptionId";

    public ServiceBasedInterruptionCreationExecution(
        Guid id,
        IUnitOfWorkExecutor unitOfWorkExecutor,
        IIdAllocator idAllocator,
        ITaskLogFactory taskLogFactory)
        : base(id)
    {
        this.unitOfWorkExecutor = unitOfWorkExecutor;
        this.idAllocator = idAllocator;
        this.taskLogFactory = taskLogFactory;
    }

    protected override async Task<ExecutionOutcome> StartInternal(DispatcherExecutionProps props, IExecutionCancellation executionCancellation)
    {
        LogOnStart(props);
        // Variables are gathered once, before the unit of work opens, and are passed unchanged
        // into CreateInterruption.
        var interruptionVariables = GetVariables(props);
        await unitOfWorkExecutor.Execute(
            async (
                ILogger logger,
                IDocumentStore<Interruption, string> interruptionDocumentStore,
                IDocumentStore<Team, string> teamDocumentStore,
                Core.Model.Projects.IExecutionStore<Core.Model.Projects.Deployment, CalvaDor.MessageContracts.Features.Projects.Releases.Deployments.DeploymentId> deploymentStore,
                Core.Model.Projects.IExecutionStore<Core.Model.Projects.RunbookRun, string> runbookRunStore,
                IMediator mediator,
                CancellationToken ct) => {
                // The service is built inside the lambda so that it uses the stores, mediator and
                // logger of this unit of work rather than longer-lived instances.
                var interruptionService = new Core.ExecutionsV2.ServerTasks.InterruptionCreationForManualInterventionService(idAllocator, taskLogFactory, interruptionDocumentStore, teamDocumentStore, deploymentStore, runbookRunStore, mediator, logger);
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
                // The wait execution reads this entry later, so it has to be written before that
                // execution starts.
                props.ActionCommand.Action.Context[InterruptionIdKey] = interruptionId;
                // A target-less action pauses the task here, and the wait execution returns
                // Complete at once in the same case, so no polling happens for it.
                if (props.DeploymentTarget is null)
                {
                    props.StepExecutionProps.TaskContext.Pause();
                }
            }, executionCancellation.OperationCancellationToken);
        // Always reports Complete; waiting for the response is left to a separate execution.
        return ExecutionOutcome.Complete();
    }

    protected override async Task<ExecutionOutcome> HandleInternal(DispatcherExecutionProps props, NServiceBus.IMessage message, IExecutionCancellation executionCancellation)
    {
        await Task.CompletedTask;
        throw new NotSupportedException("This component should only be used in the V1 pipeline and does not support message handling.");
    }
}
