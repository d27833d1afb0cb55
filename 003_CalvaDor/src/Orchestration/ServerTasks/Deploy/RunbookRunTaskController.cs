using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Features.ServerTasks.TaskArguments;
using Octopus.Core.Tasks;
using CalvaDor.ExecutionsV2.Infrastructure.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using NodaTime;

namespace CalvaDor.Orchestration.ServerTasks.Deploy;

[TaskController(ServerTaskNames.RunbookRun, typeof(RunbookRunTaskArguments))]
public class RunbookRunTaskController(RunbookRunTaskArguments arguments,
        ITaskContext task,
        ITaskLogFactory taskLogFactory,
        IUnitOfWorkExecutor unitOfWorkExecutor,
        ITaskLog taskLog,
        IClock clock,
        INonResilientProcessExecutionPropsFactory processExecutionPropsFactory)
    : ITaskController
{
    /// <summary>
    /// Plan creation runs in its own unit of work, separate from execution, so a failure while
    /// planning does not keep partial changes.
    /// </summary>
    public async Task Execute(CancellationToken cancellationToken)
    {
        // Create the ExecutionPlan as part of its own unit-of-work.
        // If something blows up while creating the plan, we don't want to keep those changes in case something is left in a weird state
        var plan = await unitOfWorkExecutor.Execute<IRunbookRunPlanService, ExecutionPlan>(
            async (planService, ct) => await planService.CreateOrResumePlan(arguments.RunbookRunId, taskLog,
                new NonResilientExecutionCancellation(ct)),
            cancellationToken,
            nameof(RunbookRunTaskController) + "." + nameof(Execute));

        // Execution starts only after the planning unit of work has returned, and it uses the
        // non-resilient props for runbook runs.
        var processExecutionProps = processExecutionPropsFactory.CreateForNonResilientRunbookRun();
        var processExecutionService = new ProcessExecutionService(plan, task, taskLogFactory, unitOfWorkExecutor, taskLog, clock);
        await processExecutionService.CreateAndStartProcessExecution(processExecutionProps, cancellationToken);
    }
}
