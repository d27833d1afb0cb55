/*
 * Creates service-based command executions. Each Calamari, raw shell, script or custom action
 * method returns a ServiceBasedCommandExecution with a new CommandExecutionId, the given messages
 * publisher and executor, and the builder or command it received. Only the no-op case uses another
 * type, through NoOpCommandExecution.Create.
 */
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.ExecutionsV2.ServiceMessages;
using CalvaDor.ExecutionsV2.Model.Executions.Ids;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionContainers;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution;

namespace CalvaDor.ExecutionsV2.Model.Executions.CommandExecution;

public class ServiceBasedCommandExecutionFactory : ICommandExecutionFactory
{
    public BaseCommandExecution CreateCalamariCommandExecution(
        NewActionDispatcherExecutionProps newActionDispatcherExecutionProps,
        ICalamariCommandBuilder calamariCommandBuilder,
        ExecutionsWorker executionsWorker,
        ActionContainerDetails actionContainerDetails,
        bool executeOnDeploymentTarget,
        IExecutor actionExecutor,
        IDeploymentServiceMessagesPublisher deploymentServiceMessagesPublisher)
    {
        // Container details, publisher, executor and the Calamari builder are passed on; the
        // builder goes in as given and is not built here.
        return new ServiceBasedCommandExecution(new CommandExecutionId(), actionContainerDetails, deploymentServiceMessagesPublisher, actionExecutor, calamariCommandBuilder);
    }

    public BaseCommandExecution CreateRawShellCommandExecution(
        NewActionDispatcherExecutionProps newActionDispatcherExecutionProps,
        IRawShellCommandBuilder rawShellCommandBuilder,
        ExecutionsWorker executionsWorker,
        bool executeOnDeploymentTarget,
        IExecutor actionExecutor,
        IDeploymentServiceMessagesPublisher deploymentServiceMessagesPublisher)
    {
        // Raw shell executions get null container details, unlike the Calamari, script and custom
        // action methods, which pass theirs on.
        return new ServiceBasedCommandExecution(new CommandExecutionId(), null, deploymentServiceMessagesPublisher, actionExecutor, rawShellCommandBuilder);
    }

    public BaseCommandExecution CreateScriptCommandExecution(
        NewActionDispatcherExecutionProps newActionDispatcherExecutionProps,
        IScriptCommandBuilder scriptCommandBuilder,
        ExecutionsWorker executionsWorker,
        ActionContainerDetails actionContainerDetails,
        bool executeOnDeploymentTarget,
        IExecutor actionExecutor,
        IDeploymentServiceMessagesPublisher deploymentServiceMessagesPublisher)
    {
        // Same shape as the Calamari case, with the script command builder in place of the
        // Calamari builder.
        return new ServiceBasedCommandExecution(new CommandExecutionId(), actionContainerDetails, deploymentServiceMessagesPublisher, actionExecutor, scriptCommandBuilder);
    }

    public BaseCommandExecution CreateCustomActionCommandExecution(
        NewActionDispatcherExecutionProps newActionDispatcherExecutionProps,
        ICustomActionCommand customActionCommand,
        ExecutionsWorker executionsWorker,
        ActionContainerDetails actionContainerDetails,
        bool executeOnDeploymentTarget,
        IExecutor actionExecutor,
        IDeploymentServiceMessagesPublisher deploymentServiceMessagesPublisher)
    {
        // The custom action command object itself is passed on here, not a builder.
        return new ServiceBasedCommandExecution(new CommandExecutionId(), actionContainerDetails, deploymentServiceMessagesPublisher, actionExecutor, customActionCommand);
    }

    public BaseCommandExecution CreateNoOpActionCommandExecution()
    {
        // Returns the no-op execution from its own factory method; no new CommandExecutionId is
        // created here.
        return NoOpCommandExecution.Create();
    }
}
