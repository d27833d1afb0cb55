/*
 * Runs a Deploy server task in two phases. Inside a unit of work it creates the deployment plan
 * for the id in the task arguments, or resumes an existing one. Outside that unit of work it
 * starts a process execution for the plan, using props built for non-resilient deployments. The
 * plan must exist first, because ProcessExecutionService takes it in its constructor. The caller's
 * cancellation token reaches both phases.
 */
using System.Threading.Tasks;
using NodaTime;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Tasks;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.ExecutionsV2.Infrastructure.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using System.Threading;

namespace CalvaDor.Orchestration.ServerTasks.Deploy
{
    /// <summary>
    /// Associates this controller with the Deploy task name and the DeploymentTaskArguments type.
    /// </summary>
    [TaskController("Deploy", typeof(DeploymentTaskArguments))]
    public class DeploymentTaskController : ITaskController
    {
        IUnitOfWorkExecutor unitOfWorkExecutor;
        private readonly DeploymentTaskArguments arguments;
        private readonly ITaskContext task;
        private readonly ITaskLogFactory taskLogFactory;
        private readonly ITaskLog taskLog;
        private readonly IClock clock;
        private readonly INonResilientProcessExecutionPropsFactory processExecutionPropsFactory;

        public DeploymentTaskController(
            DeploymentTaskArguments arguments,
            ITaskContext task,
            ITaskLogFactory taskLogFactory,
            ITaskLog taskLog,
            IUnitOfWorkExecutor unitOfWorkExecutor,
            IClock clock,
            INonResilientProcessExecutionPropsFactory processExecutionPropsFactory)
        {
            this.unitOfWorkExecutor = unitOfWorkExecutor;
            this.arguments = arguments;
            this.task = task;
            this.taskLogFactory = taskLogFactory;
            this.taskLog = taskLog;
            this.clock = clock;
            this.processExecutionPropsFactory = processExecutionPropsFactory;
        }

        public async Task Execute(CancellationToken cancellationToken)
        {
            // The lambda's parameter asks the unit of work for an IDeploymentPlanService. The
            // string passed with it names the operation.
            var plan = await unitOfWorkExecutor.Execute(async (IDeploymentPlanService planService, CancellationToken ct) =>
            {
                // Wraps the token supplied by the unit of work (ct), not the outer one, in a
                // non-resilient cancellation.
                return await planService.CreateOrResumePlan(arguments.DeploymentId, taskLog, new NonResilientExecutionCancellation(ct));
            }, cancellationToken, "DeploymentTaskController.Execute");

            var processExecutionProps = this.processExecutionPropsFactory.CreateForNonResilientDeployment();

            // A new ProcessExecutionService is built for each run from the plan and the
            // controller's injected services.
            await new ProcessExecutionService(plan, task, taskLogFactory, unitOfWorkExecutor, taskLog, clock)
                .CreateAndStartProcessExecution(processExecutionProps, cancellationToken);
        }
    }
}
