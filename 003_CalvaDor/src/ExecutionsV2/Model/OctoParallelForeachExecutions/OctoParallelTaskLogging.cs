/*
 * Writes an execution outcome's error to the task log for that execution's correlation id, and
 * finishes the log once the execution is no longer executing.
 */
using System;
using CalvaDor.ExecutionsV2.Model.Executions;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.Orchestration.ServerTasks;

namespace CalvaDor.ExecutionsV2.Model.OctoParallelForeachExecutions;

public class OctoParallelTaskLogging<TProps, TExecution> 
    where TExecution : ReentrantExecution<TProps>
{
    private readonly ITaskLogFactory taskLogFactory;
    private readonly Func<TExecution, CorrelationId> getCorrelationId;

    public OctoParallelTaskLogging(ITaskLogFactory taskLogFactory,
                                   Func<TExecution, CorrelationId> getCorrelationId)
    {
        this.taskLogFactory = taskLogFactory;
        this.getCorrelationId = getCorrelationId;
    }

    public void LogIfErrorAndAttemptToFinishTaskLog(ExecutionOutcome outcome, TExecution execution)
    {
        var correlationId = getCorrelationId(execution);
        // A task log is obtained from the factory on every call rather than held between calls.
        var taskLog = taskLogFactory.Create(correlationId);

        if (outcome.HasError)
        {
            OctoParallelExceptionProcessor.LogException(taskLog, outcome.ExecutionError);
        }

        // An outcome that is still Executing keeps its log open, even if an error was just logged;
        // any other status finishes the log.
        if (outcome.Status != ExecutionStatus.Executing)
        {
            taskLogFactory.Finish(taskLog);
        }
    }
}
