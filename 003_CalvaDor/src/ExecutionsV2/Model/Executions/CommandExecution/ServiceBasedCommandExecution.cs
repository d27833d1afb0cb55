/*
 * Runs a command synchronously inside this process, through executors rather than bus messages.
 * StartInternal builds a Calamari executor and a raw shell executor and lets the command pick one
 * through a visitor. It runs the chosen executor within a non-resilient outcome and stores the
 * result in a field. HandleInternal throws, because this path expects no messages.
 * GetActionResultOrThrow needs both the completed flag and that stored result.
 */
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.Model.CalamariExecutions;
using CalvaDor.ExecutionsV2.Model.Executions.Ids;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionContainers;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.CommandBuilders;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution;
using Octopus.Core.Orchestration.Targets.Scripting;
using Octopus.Core.ExecutionsV2.ServiceMessages;
using NServiceBus;

namespace CalvaDor.ExecutionsV2.Model.Executions.CommandExecution;
public class ServiceBasedCommandExecution : BaseCommandExecution
{
    private readonly ActionContainerDetails actionContainerDetails;
    private readonly IDeploymentServiceMessagesPublisher deploymentServiceMessagesPublisher;
    private readonly IExecutor actionExecutor;
    private readonly IActionHandlerCommand commandBuilder;
    /// <summary>
    /// Stays null until the executor returns; GetActionResultOrThrow reads it to build the action
    /// result.
    /// </summary>
    private IActionHandlerResult? actionHandlerResult;

    public ServiceBasedCommandExecution(
        CommandExecutionId id,
        ActionContainerDetails actionContainerDetails,
        IDeploymentServiceMessagesPublisher deploymentServiceMessagesPublisher,
        IExecutor actionExecutor,
        IActionHandlerCommand commandBuilder) : base(id)
    {
        this.actionExecutor = actionExecutor;
        this.commandBuilder = commandBuilder;
        this.actionContainerDetails = actionContainerDetails;
        this.deploymentServiceMessagesPublisher = deploymentServiceMessagesPublisher;
    }

    protected override async Task<ExecutionOutcome> StartInternal(NewActionDispatcherExecutionProps newActionDispatcherExecutionProps, IExecutionCancellation executionCancellation)
    {
        // The whole command runs inside this lambda under the operation cancellation token. The
        // result is saved to the field only after ExecuteCommandWithExecutor returns.
        return await ExecutionOutcome.CreateOutcomeForNonResilientExecutionAsync(
            async ct =>
            {
                var result = await ExecuteCommandWithExecutor(newActionDispatcherExecutionProps.DispatcherExecutionProps.TaskLogForActionAndTarget, ct);
                actionHandlerResult = result;
            },
            executionCancellation.OperationCancellationToken);
    }

    protected override Task<ExecutionOutcome> HandleInternal(NewActionDispatcherExecutionProps props, IMessage message, IExecutionCancellation executionCancellation)
    {
        throw new InvalidExecutionStateException("V1 executions pipeline should not get to here.");
    }

    public override ExecutionsActionResult GetActionResultOrThrow()
    {
        // Both checks are needed: if the executor threw, actionHandlerResult stays null even after
        // completion, and reading it then must throw.
        if (IsCompleted is false || actionHandlerResult is null)
        {
            throw new InvalidExecutionStateException("Attempting to access action handler result when command execution is not completed or has failed.");
        }

        return MapFromActionHandlerResultToExecutionsActionResult.Map(actionHandlerResult);
    }

    /// <summary>
    /// Both executors are built on each call, and the command chooses between them through the
    /// visitor. Accept must run before ExecuteCommand, so the visitor knows which command and
    /// executor to use. Script output from either executor goes to the deployment service messages
    /// publisher.
    /// </summary>
    private async Task<IActionHandlerResult> ExecuteCommandWithExecutor(ITaskLog taskLogForTargetAndAction, CancellationToken cancellationToken)
    {
        var calamariCommandExecutor = new CalamariCommandExecutor(
                actionExecutor,
                taskLogForTargetAndAction,
                new ScriptFileResolver(),
                actionContainerDetails,
                new ScriptOutputActionHandler(deploymentServiceMessagesPublisher.Publish)
            );

        var rawShellCommandExecutor = new RawShellCommandExecutor(
            actionExecutor,
            taskLogForTargetAndAction,
            new ScriptOutputActionHandler(deploymentServiceMessagesPublisher.Publish));

        var actionCommandExecutorVisitor =
            new ActionCommandExecutorVisitor(taskLogForTargetAndAction, calamariCommandExecutor, rawShellCommandExecutor);

        commandBuilder.Accept(actionCommandExecutorVisitor);
        return await actionCommandExecutorVisitor.ExecuteCommand(cancellationToken);
    }
}
