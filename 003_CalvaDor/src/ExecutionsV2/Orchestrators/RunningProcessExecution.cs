/*
 * Drives a ProcessExecution through its start and its message handling, then reacts to each
 * outcome in one place. Once the outcome is no longer Executing, it logs any error and finishes
 * the server task log unless the process is paused. On every outcome it stamps the aggregate with
 * the current clock time.
 */
using System.Threading;
using System.Threading.Tasks;
using NodaTime;
using NServiceBus;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.ExecutionsV2.Model.Executions;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.Orchestration.ServerTasks;

namespace CalvaDor.ExecutionsV2.Orchestrators;

public class RunningProcessExecution
{
    private readonly ProcessExecution processExecution;

    public RunningProcessExecution(ProcessExecution processExecution)
    {
        this.processExecution = processExecution;
    }

    public async Task Start(ProcessExecutionProps processExecutionProps, CancellationToken cancellationToken)
    {
        processExecution.ServerTaskLog.Verbose($"Starting process execution {processExecution.Id}");
        var outcome = await processExecution.Start(processExecutionProps, cancellationToken);
        HandleOutcome(processExecutionProps, outcome);
    }

    public async Task<ExecutionStatus> Handle(ProcessExecutionProps processExecutionProps, IMessage message, CancellationToken cancellationToken)
    {
        var outcome = await processExecution.Handle(processExecutionProps, message, cancellationToken);
        HandleOutcome(processExecutionProps, outcome);

        return outcome.Status;
    }

    void HandleOutcome(ProcessExecutionProps processExecutionProps, ExecutionOutcome outcome)
    {
        if (outcome.Status != ExecutionStatus.Executing)
        {
            // The error is logged before the log is finished, so it lands in a log that is still
            // open.
            if (outcome.HasError)
                TaskFinalizationSubController.LogTaskException(outcome.ExecutionError, processExecution.ServerTaskLog);
            // A paused process keeps its server task log open even though its outcome is no longer
            // Executing.
            if (!processExecution.IsPaused)
            {
                processExecution.FinishServerTaskLog();
            }
        }
        // Runs for every outcome, including Executing, so each Start or Handle call updates the
        // last-modified instant.
        var timestamp = processExecutionProps.OctopusInstanceEnvironment.Clock.GetCurrentInstant();
        processExecution.BumpLastModifiedToEnforceAggregateBoundaryConcurrency(timestamp);
    }

    public CheckIfProcessExecutionHasTimedOutCommand CreateTimeoutCommand(Instant time) => processExecution.CreateTimeoutCommand(time);
}
