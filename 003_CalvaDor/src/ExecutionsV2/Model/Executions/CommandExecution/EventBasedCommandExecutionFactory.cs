/*
 * Chooses which command execution to build for the event-based pipeline. The Calamari and raw
 * shell builders go to the matching static Create methods, and the no-op case returns a
 * NoOpCommandExecution. The script and custom-action methods throw instead of building an
 * execution. Every method returns the BaseCommandExecution type, so callers drive all kinds
 * through the same Start/Handle/GetActionResultOrThrow sequence.
 */
using Octopus.Core.ExecutionsV2.Machines;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.MessageContracts.Features.Machines;
using CalvaDor.ExecutionsV2.Model.CalamariExecutions;
using CalvaDor.ExecutionsV2.Model.Executions.ScriptExecutions;
using CalvaDor.ExecutionsV2.Model.Executions.Ids;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionContainers;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution;
using Octopus.Core.ExecutionsV2.ServiceMessages;

namespace CalvaDor.ExecutionsV2.Model.Executions.CommandExecution;
public class EventBasedCommandExecutionFactory : ICommandExecutionFactory
{
    /// <summary>
    /// Forwards only the dispatcher props, builder, worker, container details and target flag.
    /// Machine lookup, isolation and file-type checks all happen inside
    /// EventBasedCalamariCommandExecution.Create, so their exceptions surface from this call.
    /// </summary>
    public BaseCommandExecution CreateCalamariCommandExecution(NewActionDispatcherExecutionProps newActionDispatcherExecutionProps,
        ICalamariCommandBuilder calamariCommandBuilder,
        ExecutionsWorker executionsWorker,
        ActionContainerDetails actionContainerDetails,
        bool executeOnDeploymentTarget,
        IExecutor actionExecutor,
        IDeploymentServiceMessagesPublisher deploymentServiceMessagesPublisher)
    {
        return EventBasedCalamariCommandExecution.Create(newActionDispatcherExecutionProps, 
            calamariCommandBuilder, executionsWorker, 
            actionContainerDetails, executeOnDeploymentTarget);
    }
        
    /// <summary>
    /// Takes no action container details, and the raw shell Create ignores them as well. Exceptions
    /// from machine lookup in that Create reach the caller directly.
    /// </summary>
    public BaseCommandExecution CreateRawShellCommandExecution(
        NewActionDispatcherExecutionProps newActionDispatcherExecutionProps,
        IRawShellCommandBuilder rawShellCommandBuilder,
        ExecutionsWorker executionsWorker,
        bool executeOnDeploymentTarget,
        IExecutor actionExecutor,
        IDeploymentServiceMessagesPublisher deploymentServiceMessagesPublisher)
    {
        return EventBasedRawShellCommandExecution.Create(newActionDispatcherExecutionProps, 
            rawShellCommandBuilder, executionsWorker, 
            executeOnDeploymentTarget);
    }
        
    public BaseCommandExecution CreateScriptCommandExecution(NewActionDispatcherExecutionProps newActionDispatcherExecutionProps, 
        IScriptCommandBuilder scriptCommandBuilder,
        ExecutionsWorker executionsWorker, 
        ActionContainerDetails actionContainerDetails,
        bool executeOnDeploymentTarget, 
        IExecutor actionExecutor,
        IDeploymentServiceMessagesPublisher deploymentServiceMessagesPublisher)
    {
        throw new NotImplementedException("Resilient pipeline does not yet support script commands");
    }
        
    public BaseCommandExecution CreateCustomActionCommandExecution(NewActionDispatcherExecutionProps newActionDispatcherExecutionProps,
        ICustomActionCommand customActionCommand,
        ExecutionsWorker executionsWorker,
        ActionContainerDetails actionContainerDetails,
        bool executeOnDeploymentTarget,
        IExecutor actionExecutor,
        IDeploymentServiceMessagesPublisher deploymentServiceMessagesPublisher)
    {
        throw new NotImplementedException("Resilient pipeline does not yet support custom action commands");
    }

    /// <summary>
    /// Needs no inputs, because the no-op execution has no machine, command or messages to deal
    /// with.
    /// </summary>
    public BaseCommandExecution CreateNoOpActionCommandExecution()
    {
        return NoOpCommandExecution.Create();
    }
}
