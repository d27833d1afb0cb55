/*
 * Creates ServiceBasedCalamariCommandExecution instances for the dispatcher. The one dependency it
 * keeps is the unit-of-work executor given at construction, and every execution it creates shares
 * it; everything else comes from each Create call. Unlike the event-based factory, it always
 * returns a success Result and does no checks of its own before building the execution.
 */
using Octopus.Core.ExecutionsV2;
using Octopus.Core.ExecutionsV2.Machines;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.CalamariExecutions;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.Executions.Ids;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Orchestration.Targets.Scripting;
using Octopus.Diagnostics;
using CalvaDor.ExecutionsV2.Model.Duplicated;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionContainers;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.CommandBuilders;
using Octopus.Core.ExecutionsV2.ServiceMessages;

namespace CalvaDor.ExecutionsV2.Model.Executions.CalamariCommandExecution
{
    public class ServiceBasedCalamariCommandExecutionFactory : ICalamariCommandExecutionFactory
    {
        readonly IUnitOfWorkExecutor unitOfWorkExecutor;

        public ServiceBasedCalamariCommandExecutionFactory(
            IUnitOfWorkExecutor unitOfWorkExecutor)
        {
            this.unitOfWorkExecutor = unitOfWorkExecutor;
        }
        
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
            // Each call gets a fresh CalamariCommandExecutionId. The execution receives the action
            // executor and the service messages publisher but not executionsWorker,
            // taskLogForActionAndTarget or executeOnDeploymentTarget; the task log it later writes
            // to is read from the props passed to StartInternal instead.
            return Result<BaseCalamariCommandExecution>.CreateSuccess(new ServiceBasedCalamariCommandExecution(new CalamariCommandExecutionId(),
                unitOfWorkExecutor,
                actionHandler, 
                actionContainerDetails,
                actionHandlerContext,
                deploymentServiceMessagesPublisher,
                actionExecutor));
        }
    }
}
