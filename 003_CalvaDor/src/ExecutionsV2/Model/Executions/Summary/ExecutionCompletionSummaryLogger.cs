/*
 * Logs completion statistics for a process execution: first one event for the whole process, then
 * one event per step. Both kinds of event share a base logger enriched with space, project, owner,
 * snapshot, execution pipeline and server task, each added only when not null. The process event
 * carries the per-step details list and three maxima from ExecutionMetrics. Each step event
 * spreads that step's own dictionary into the log context. CreateStepDetails combines the step's
 * own target count with totals taken from the parallel-step metrics that ExecutionMetrics returns
 * for that step.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.ExecutionsV2.Executions;
using Octopus.Core.Infrastructure.Logging;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace CalvaDor.ExecutionsV2.Model.Executions.Summary;

public static class ExecutionCompletionSummaryLogger
{
    public static void LogExecutionSummary(
        ProcessCompletionExecutionProps props,
        ProcessExecutionId id,
        IExecution execution,
        ExecutionMetrics executionMetrics,
        ServerTaskId serverTaskId)
    {
        // Materialised once because the list is enumerated twice: once as a context property on
        // the summary event, and again in the per-step loop.
        var perStepDetails = executionMetrics.StepExecutionMetrics
            .Select(stepExecutionMetrics => CreateStepDetails(stepExecutionMetrics, executionMetrics)).ToList();

        var logger = props.OctopusInstanceEnvironment.Logger
            .ForContextIfNotNull("Space", execution.SpaceId)
            .ForContextIfNotNull("Project", execution.ProjectId)
            .ForContextIfNotNull("Owner", execution.ExecutionOwnerId)
            .ForContextIfNotNull("Snapshot", execution.ExecutionSnapshotId)
            .ForContextIfNotNull("ExecutionPipeline", props.Seams.ExecutionPipeline)
            .ForContextIfNotNull("ServerTask", serverTaskId);
            
        // The summary event uses its own monitoring key, separate from the per-step events logged
        // below.
        logger
            .WithTheAbilityToEnableMonitoringFor(LogMessageKeys.ProcessExecutionCompletionStatistics)
            .ForContextIfNotNull("PerStepDetails", perStepDetails)
            .ForContextIfNotNull("MaxParallelSteps", executionMetrics.MaxParallelSteps)
            .ForContextIfNotNull("MaxStepTargets", executionMetrics.MaxStepTargets)
            .ForContextIfNotNull("MaxParallelTargets", executionMetrics.MaxParallelTargets)
            .Information("Process execution {ProcessExecutionId} completed.",
                id);

        // One event per step, in the order of StepExecutionMetrics, each with its dictionary
        // entries as context properties.
        foreach (var stepDetails in perStepDetails)
        {
            logger
                .WithTheAbilityToEnableMonitoringFor(LogMessageKeys.ProcessExecutionCompletionStepStatistics)
                .ForContextFromDictionary(stepDetails)
                .Information("Process execution step completion information");
        }
    }

    /// <summary>
    /// A SortedDictionary keeps the keys in sorted order, so every step event lists its properties
    /// consistently. StepTargets is this step's own MachineCount, while the other entries come from
    /// the parallel-step metrics for the step. For example, if those metrics hold two steps with 3
    /// and 5 output variables, OutputVariableCount is 8, and ActionTypes flattens both steps'
    /// action types into one array.
    /// </summary>
    private static SortedDictionary<string, object> CreateStepDetails(StepExecutionMetrics stepExecutionMetrics, ExecutionMetrics executionMetrics)
    {
        var parallelStepExecutionMetrics = executionMetrics.GetParallelStepExecutionMetricsForStep(stepExecutionMetrics.StepExecutionId);

        return new SortedDictionary<string, object>
        {
            { "StepTargets", stepExecutionMetrics.MachineCount },
            { "ParallelSteps", parallelStepExecutionMetrics.StepCount },
            { "ParallelTargets", parallelStepExecutionMetrics.ParallelExecutedTargetsCount },
            { "OutputVariableCount", parallelStepExecutionMetrics.StepExecutionMetrics.Sum(s => s.OutputVariableCount) },
            { "OutputVariableSize", parallelStepExecutionMetrics.StepExecutionMetrics.Sum(s => s.OutputVariableSize) },
            { "ActionTypes", parallelStepExecutionMetrics.StepExecutionMetrics.SelectMany(s => s.ActionTypes).ToArray() }
        };
    }
}
