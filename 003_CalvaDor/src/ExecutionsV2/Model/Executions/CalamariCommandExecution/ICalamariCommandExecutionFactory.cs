/*
 * Builds a Calamari command execution for one action. Callers pass everything it needs: dispatcher
 * props, the action handler and its context, a task log scoped to the action and target, container
 * details, an executor and a service-message publisher.
 */
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.ExecutionsV2.ServiceMessages;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionContainers;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution;

namespace CalvaDor.ExecutionsV2.Model.Executions.CalamariCommandExecution;

public interface ICalamariCommandExecutionFactory
{
    /// <summary>
    /// executionsWorker is nullable, so an execution can be requested with no worker. The outcome
    /// comes back wrapped in Result rather than as a bare execution.
    /// </summary>
    Result<BaseCalamariCommandExecution> Create(
        NewActionDispatcherExecutionProps newActionDispatcherExecutionProps,
        ExecutionsWorker? executionsWorker,
        IActionHandler actionHandler,
        ITaskLog taskLogForActionAndTarget,
        ActionContainerDetails actionContainerDetails,
        bool executeOnDeploymentTarget,
        IActionHandlerContext actionHandlerContext,
        IExecutor actionExecutor,
        IDeploymentServiceMessagesPublisher deploymentServiceMessagesPublisher);
}
