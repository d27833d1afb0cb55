/*
 * Creates event-based Calamari command executions for the dispatcher by passing its inputs to
 * EventBasedCalamariCommandExecution.Create. The Result from that call is returned unchanged, so
 * any failure reported there reaches the caller as it is.
 */
using Octopus.Core.ExecutionsV2.Machines;
using CalvaDor.ExecutionsV2.Model.CalamariExecutions;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionContainers;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution;
using Octopus.Core.ExecutionsV2.ServiceMessages;

namespace CalvaDor.ExecutionsV2.Model.Executions.CalamariCommandExecution
{
    public class EventBasedCalamariCommandExecutionFactory : ICalamariCommandExecutionFactory
    {
        public Result<BaseCalamariCommandExecution> Create(NewActionDispatcherExecutionProps newActionDispatcherExecutionProps,
            ExecutionsWorker executionsWorker, 
            IActionHandler actionHandler, 
            ITaskLog taskLogForActionAndTarget, 
            ActionContainerDetails actionContainerDetails,
            bool executeOnDeploymentTarget,
            IActionHandlerContext actionHandlerContext,
            IExecutor actionExecutor,
            IDeploymentServiceMessagesPublisher deploymentServiceMessagesPublisher)
        {
            // The factory holds no fields, so each call depends only on its arguments; the
            // service-based factory implements the same ICalamariCommandExecutionFactory signature
            // but builds its execution directly.
            return EventBasedCalamariCommandExecution.Create(newActionDispatcherExecutionProps,
                executionsWorker,
                actionHandler,
                taskLogForActionAndTarget,
                actionContainerDetails,
                executeOnDeploymentTarget,
                actionHandlerContext);
        }
    }
}
