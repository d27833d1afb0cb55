/*
 * Runs a Calamari command as one non-resilient operation instead of a message-driven exchange.
 * Starting the execution opens a unit of work that resolves an IScriptFileResolver, asks the
 * action handler for its command, dispatches that command through a visitor to a
 * CalamariCommandExecutor, and keeps the handler result in a field. After the base class marks the
 * execution completed, GetActionResultOrThrow maps the stored result to an ExecutionsActionResult.
 * Incoming messages are not part of this path and throw.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NServiceBus;
using Octopus.Core.Infrastructure.UnitsOfWork;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.CalamariExecutions;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.Executions.Ids;
using Octopus.Core.Orchestration.Targets.Scripting;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionContainers;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.CommandBuilders;
using Octopus.Core.ExecutionsV2.ServiceMessages;

namespace CalvaDor.ExecutionsV2.Model.Executions.CalamariCommandExecution;

public class ServiceBasedCalamariCommandExecution : BaseCalamariCommandExecution
{
    readonly IUnitOfWorkExecutor unitOfWorkExecutor;
    readonly IActionHandler actionHandler;
    readonly ActionContainerDetails actionContainerDetails;
    readonly IActionHandlerContext actionHandlerContext;
    readonly IDeploymentServiceMessagesPublisher deploymentServiceMessagesPublisher;
    readonly IExecutor actionExecutor;
    /// <summary>
    /// Assigned only inside StartInternal after Calamari returns; it stays null if the run throws
    /// or is cancelled first, and GetActionResultOrThrow treats that as no result.
    /// </summary>
    IActionHandlerResult? actionHandlerResult;
    
    public ServiceBasedCalamariCommandExecution(
        CalamariCommandExecutionId id,
        IUnitOfWorkExecutor unitOfWorkExecutor,
        IActionHandler actionHandler,
        ActionContainerDetails actionContainerDetails,
        IActionHandlerContext actionHandlerContext,
        IDeploymentServiceMessagesPublisher deploymentServiceMessagesPublisher,
        IExecutor actionExecutor) : base(id)
    {
        this.unitOfWorkExecutor = unitOfWorkExecutor;

        this.actionHandler = actionHandler;
        this.actionExecutor = actionExecutor;
        this.actionContainerDetails = actionContainerDetails;
        this.actionHandlerContext = actionHandlerContext;
        this.deploymentServiceMessagesPublisher = deploymentServiceMessagesPublisher;
    }
    
    protected override async Task<ExecutionOutcome> StartInternal(NewActionDispatcherExecutionProps newActionDispatcherExecutionProps, IExecutionCancellation executionCancellation)
    {
        // The only token supplied from here is executionCancellation.OperationCancellationToken;
        // ct and innerCt are the tokens passed down by the helper and the unit of work, and
        // innerCt is the one handed to Calamari.
        return await ExecutionOutcome.CreateOutcomeForNonResilientExecutionAsync(async ct =>
        {
            // The script file resolver is obtained for each run through the unit-of-work executor
            // instead of being held as a field.
            await unitOfWorkExecutor.Execute<IScriptFileResolver>(async (scriptFileResolver, innerCt) =>
            {
                var actionHandlerResult = await ExecuteCalamariWithExecutor(scriptFileResolver,
                    actionExecutor,
                     newActionDispatcherExecutionProps.DispatcherExecutionProps.TaskLogForActionAndTarget,
                    actionContainerDetails,
                    deploymentServiceMessagesPublisher,
                    actionHandler,
                    actionHandlerContext,
                    innerCt);
                // The local of the same name shadows the field, so assigning through this is what
                // stores the result where GetActionResultOrThrow reads it.
                this.actionHandlerResult = actionHandlerResult;
            }, ct);
        }, executionCancellation.OperationCancellationToken);
    }
    
    protected override Task<ExecutionOutcome> HandleInternal(NewActionDispatcherExecutionProps props, IMessage message, IExecutionCancellation executionCancellation)
    {       
        // This execution has no message handling, so any call on the message path is treated as a
        // programming error and fails at once.
        throw new InvalidOperationException("This should not happen! V1 executions pipeline should not get to here.");
    }

    public override ExecutionsActionResult GetActionResultOrThrow()
    {
        // Both checks are needed: completion is tracked by the base class, while a null field
        // means the Calamari call never returned a result.
        if (!base.IsCompleted || actionHandlerResult == null)
        {
            throw new InvalidOperationException("This should not happen! Attempting to access action handler result when calamari execution is not completed or has failed.");
        }

        return MapFromActionHandlerResultToExecutionsActionResult.Map(actionHandlerResult);
    }

    /// <summary>
    /// Static, so it works only from its arguments; the caller stores the returned result in the
    /// instance field.
    /// </summary>
    static async Task<IActionHandlerResult> ExecuteCalamariWithExecutor(
        IScriptFileResolver scriptFileResolver,
        IExecutor actionExecutor,
        ITaskLog taskLogForTargetAndAction,
        ActionContainerDetails actionContainerDetails,
        IDeploymentServiceMessagesPublisher serviceMessagesPublisher,
        IActionHandler actionHandler,
        IActionHandlerContext actionHandlerContext,
        CancellationToken cancellationToken)
    {
        // Script output goes through ScriptOutputActionHandler to the publisher's Publish method,
        // so service messages from Calamari are published while the command is handled.
        var commandExecutor = new CalamariCommandExecutor(actionExecutor, taskLogForTargetAndAction, scriptFileResolver, actionContainerDetails,
            new ScriptOutputActionHandler(serviceMessagesPublisher.Publish));
        // The ! only silences the nullability warning on the task log.
        var actionCommandVisitor = new ActionCommandExecutorVisitor(taskLogForTargetAndAction!, commandExecutor);
        var actionHandlerCommand = actionHandler.GetCommand(actionHandlerContext, taskLogForTargetAndAction);
        // Order matters: Accept hands the concrete command to the visitor, and only then does
        // ExecuteCommand have a command to run with commandExecutor.
        actionHandlerCommand.Accept(actionCommandVisitor);
        return await actionCommandVisitor.ExecuteCommand(cancellationToken);
    }
}
