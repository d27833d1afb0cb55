/*
 * Creates command executions of four kinds, Calamari, raw shell, script and custom action, plus a
 * no-op one, all returned as BaseCommandExecution. Each of the four takes the action dispatcher
 * props and its own command builder or command. They also take the worker, a flag for executing on
 * the deployment target, an executor and a service messages publisher. Calamari, script and custom
 * action also take container details; only custom action allows them to be null, and raw shell
 * takes none.
 */
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.ExecutionsV2.ServiceMessages;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionContainers;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution;

namespace CalvaDor.ExecutionsV2.Model.Executions.CommandExecution;

public interface ICommandExecutionFactory
{
    BaseCommandExecution CreateCalamariCommandExecution(NewActionDispatcherExecutionProps newActionDispatcherExecutionProps,
        ICalamariCommandBuilder calamariCommandBuilder,
        ExecutionsWorker executionsWorker,
        ActionContainerDetails actionContainerDetails,
        bool executeOnDeploymentTarget,
        IExecutor actionExecutor,
        IDeploymentServiceMessagesPublisher deploymentServiceMessagesPublisher);

    BaseCommandExecution CreateRawShellCommandExecution(NewActionDispatcherExecutionProps newActionDispatcherExecutionProps,
        IRawShellCommandBuilder rawShellCommandBuilder,
        ExecutionsWorker executionsWorker,
        bool executeOnDeploymentTarget,
        IExecutor actionExecutor,
        IDeploymentServiceMessagesPublisher deploymentServiceMessagesPublisher);

    BaseCommandExecution CreateScriptCommandExecution(NewActionDispatcherExecutionProps newActionDispatcherExecutionProps,
        IScriptCommandBuilder scriptCommandBuilder,
        ExecutionsWorker executionsWorker,
        ActionContainerDetails actionContainerDetails,
        bool executeOnDeploymentTarget,
        IExecutor actionExecutor,
        IDeploymentServiceMessagesPublisher deploymentServiceMessagesPublisher);

    BaseCommandExecution CreateCustomActionCommandExecution(NewActionDispatcherExecutionProps newActionDispatcherExecutionProps,
        ICustomActionCommand customActionCommand,
        ExecutionsWorker executionsWorker,
        ActionContainerDetails? actionContainerDetails,
        bool executeOnDeploymentTarget,
        IExecutor actionExecutor,
        IDeploymentServiceMessagesPublisher deploymentServiceMessagesPublisher);

    /// <summary>
    /// Takes no arguments, unlike the other factory methods, so the execution it returns is built
    /// without props, worker, executor or publisher.
    /// </summary>
    BaseCommandExecution CreateNoOpActionCommandExecution();
}
