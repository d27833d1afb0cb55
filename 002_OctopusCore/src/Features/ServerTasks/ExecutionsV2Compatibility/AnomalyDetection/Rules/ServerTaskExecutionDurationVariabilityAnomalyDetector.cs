/*
 * Flags a server task as an anomaly when its duration exceeds a limit derived from the same
 * project's earlier successful runs with the same name and runbook. DetectAnomaly logs recent v1
 * and v2 averages, skips V1 tasks, then applies the general rule or, when the toggle is on, the
 * one-step rule, which can fall back to the general one. Both rules load up to 100 recent runs,
 * drop the task itself and reduce them to whole-second max and min durations.
 * CreateAnomalyOrNoAnomaly logs the verdict and builds the result, and only V2Resilient tasks
 * raise an anomaly.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure.Logging;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts.Features.Projects;
using Serilog;

namespace Octopus.Core.Features.ServerTasks.ExecutionsV2Compatibility.AnomalyDetection.Rules
{
    /// <summary>
    /// Detects if the server task has taken longer than expected
    /// </summary>
    public class ServerTaskExecutionDurationVariabilityAnomalyDetector : IDetectServerTaskExecutionAnomalyRule
    {
        /// <summary>
        /// Boundary between the two limit formulas: a previous maximum above 120s uses the relative
        /// formula, and 120s or less uses 1.5 times the maximum plus 20s.
        /// </summary>
        private const int PreviousMaximumDurationThresholdSeconds = 120;

        private readonly IReadOnlyDocumentStore<ServerTask, string> serverTaskDocumentStore;
        private readonly ILogger logger;
        /// <summary>
        /// When enabled, single-step processes with short history are judged against a fixed 30s
        /// limit instead of the general one.
        /// </summary>
        private readonly EepsRuleDontExcludeDeploymentsWith1StepWithTooMuchStepOverheadCompatibilityRuleFeatureToggle dontExcludeOneStepProcesses;
        private readonly IServerTaskProcessProvider processProvider;
        private readonly Time.IClock clock;
        public ServerTaskExecutionDurationVariabilityAnomalyDetector(IReadOnlyDocumentStore<ServerTask, string> serverTaskDocumentStore, Time.IClock clock, ILogger logger, EepsRuleDontExcludeDeploymentsWith1StepWithTooMuchStepOverheadCompatibilityRuleFeatureToggle dontExcludeOneStepProcesses, IServerTaskProcessProvider processProvider)
        {
            this.serverTaskDocumentStore = serverTaskDocumentStore;
            this.logger = logger;
            this.dontExcludeOneStepProcesses = dontExcludeOneStepProcesses;
            this.processProvider = processProvider;
            this.clock = clock;
        }

        public string RuleName() => "TaskIncreasedExecutionTimeComparedToPreviousRuns";

        /// <summary>
        /// Averages are logged for every task with a ProjectId before the V1 early return, so V1
        /// tasks are still logged but never judged.
        /// </summary>
        public async Task<ExecutionAnomalyDetectionRuleResult> DetectAnomaly(ServerTask serverTask, CancellationToken cancellationToken)
        {
            await LogAverageDurations(serverTask, cancellationToken);
            if (serverTask.ExecutionPipeline == ExecutionPipeline.V1)
            {
                return ExecutionAnomalyDetectionRuleResult.NoAnomalyDetected();
            }

            // The toggle is checked on each call, and the process is fetched only in this branch
            // because the general rule doesn't use it.
            if (await dontExcludeOneStepProcesses.IsEnabled(cancellationToken))
            {
                var process = await processProvider.GetProcess(serverTask, cancellationToken);
                return await DetectOneStepDurationVariabilityAnomaly(process, serverTask, cancellationToken);
            }

            return await DetectDurationVariabilityAnomaly(serverTask, cancellationToken);
        }

        /// <summary>
        /// Diagnostic only: it compares recent V1 and V2Resilient averages with this task's
        /// duration and returns nothing. Without a ProjectId there is no history to query.
        /// </summary>
        async Task LogAverageDurations(ServerTask serverTask, CancellationToken cancellationToken)
        {
            if (serverTask.ProjectId == null)
                return;
            var recentV1Runs = await GetRecentCompletedServerTasks(serverTask.Name, serverTask.ProjectId, serverTask.RunbookId, ExecutionPipeline.V1, cancellationToken);
            var recentV2Runs = await GetRecentCompletedServerTasks(serverTask.Name, serverTask.ProjectId, serverTask.RunbookId, ExecutionPipeline.V2Resilient, cancellationToken);

            var averageV1Duration = CalculateAverageDeploymentDuration(recentV1Runs);
            var averageV2Duration = CalculateAverageDeploymentDuration(recentV2Runs);

            var durationOfThisServerTask = serverTask.GetDuration(clock.GetUtcTime()).TotalSeconds;

            logger
                .EnrichLoggerWithServerTaskDetailsForCompatibilityDetector(serverTask)
                .WithTheAbilityToEnableMonitoringFor(LogMessageKeys.ExecutionAnomalyDetectorRuleAdditionalInformation)
                .ForContext("AnomalyDetector", RuleName())
                .Information("Average {ServerTaskName} server task durations: {AverageDurationOnV1}s on v1 pipeline based on {V1DeploymentsCount} runs, {AverageDurationOnV2}s on v2 pipeline based on {V2DeploymentsCount} runs. Duration of this ServerTask {ServerTaskDuration}s.",
                    serverTask.Name,
                    averageV1Duration,
                    recentV1Runs.Length,
                    averageV2Duration,
                    recentV2Runs.Length,
                    durationOfThisServerTask
                );
        }

        /// <summary>
        /// Builds one query for successful tasks with the same project, name and runbook,
        /// optionally narrowed to one pipeline. Results come newest first by StartTime, capped at
        /// 100, and a null pipeline mixes all pipelines.
        /// </summary>
        Task<ServerTask[]> GetRecentCompletedServerTasks(string serverTaskName, ProjectId? projectId, string? runbookId, ExecutionPipeline? executionPipeline, CancellationToken cancellationToken)
        {
            var recentRunsQuery = serverTaskDocumentStore
                .Query()
                .Where(z =>
                    z.ProjectId == projectId
                    && z.Name == serverTaskName
                    && z.RunbookId == runbookId
                    && z.State == ServerTaskState.Success
                );

            if (executionPipeline != null)
            {
                recentRunsQuery = recentRunsQuery.Where(z => z.ExecutionPipeline == executionPipeline);
            }

            return recentRunsQuery
                .OrderByDescending(z => z.StartTime)
                .Take(100)
                .ToArrayAsync(cancellationToken);
        }

        /// <summary>
        /// Returns 0 for no runs, because Average throws on an empty sequence. Otherwise the mean
        /// is rounded to whole seconds; for example, 10.4s and 11.2s average 10.8 and round to 11.
        /// </summary>
        double CalculateAverageDeploymentDuration(ServerTask[] recentRuns)
        {
            if (recentRuns.Length == 0)
                return 0;

            return Math.Round(recentRuns.Average(z => z.GetDuration(clock.GetUtcTime()).TotalSeconds));
        }

        async Task<ExecutionAnomalyDetectionRuleResult> DetectOneStepDurationVariabilityAnomaly(IProcess? process, ServerTask serverTask, CancellationToken cancellationToken)
        {
            // A null process or one with more than one step goes to the general rule, while a
            // zero-step process stays on this path.
            if (process == null || process.Steps.Count > 1)
                return await DetectDurationVariabilityAnomaly(serverTask, cancellationToken);

            if (serverTask.ProjectId == null)
                return ExecutionAnomalyDetectionRuleResult.NoAnomalyDetected();
            var recentServerTasksForDeployment = (await GetRecentCompletedServerTasks(serverTask.Name, serverTask.ProjectId, serverTask.RunbookId, executionPipeline: null, cancellationToken))
                .Where(st => st.Id != serverTask.Id)
                .ToArray();

            if (!recentServerTasksForDeployment.Any())
                return ExecutionAnomalyDetectionRuleResult.NoAnomalyDetected();

            var (maxDuration, minDuration) = GetPreviousRunRange(recentServerTasksForDeployment);

            // Because GetPreviousRunRange truncates, falling back needs a previous maximum of at
            // least 21s. For example, 20.9s truncates to 20 and keeps the fixed 30s limit.
            if (maxDuration > 20)
                return await DetectDurationVariabilityAnomaly(serverTask, cancellationToken);

            // Fixed limit: when previous runs took at most 20s, a V2Resilient run of 31s is an
            // anomaly and one of exactly 30s is not.
            var wouldExecutionTimeBeBroken = serverTask.GetDuration(clock.GetUtcTime()).TotalSeconds > 30;
            var anomalyBeRaised = wouldExecutionTimeBeBroken
                                  && serverTask.ExecutionPipeline == ExecutionPipeline.V2Resilient;
            return CreateAnomalyOrNoAnomaly(serverTask, 30, wouldExecutionTimeBeBroken, anomalyBeRaised, maxDuration, minDuration);
        }

        async Task<ExecutionAnomalyDetectionRuleResult> DetectDurationVariabilityAnomaly(ServerTask serverTask, CancellationToken cancellationToken)
        {
            if (serverTask.ProjectId == null)
                return ExecutionAnomalyDetectionRuleResult.NoAnomalyDetected();

            var recentServerTasksForDeployment = (await GetRecentCompletedServerTasks(serverTask.Name, serverTask.ProjectId, serverTask.RunbookId, executionPipeline: null, cancellationToken))
                .Where(st => st.Id != serverTask.Id)
                .ToArray();

            if (!recentServerTasksForDeployment.Any())
                return ExecutionAnomalyDetectionRuleResult.NoAnomalyDetected();

            var (maxDuration, minDuration) = GetPreviousRunRange(recentServerTasksForDeployment);

            double totalSecondsTheSeverTaskShouldNotExceed;
            // Above 120s the limit is the larger of 1.25 times the maximum and the maximum plus
            // the spread: max 200 and min 100 give max(250, 300) = 300. Otherwise the limit is 1.5
            // times the maximum plus 20, so max 60 gives 110 and max 120 gives 200.
            if (maxDuration > PreviousMaximumDurationThresholdSeconds)
                totalSecondsTheSeverTaskShouldNotExceed = Math.Max(1.25 * maxDuration, (maxDuration + (maxDuration - minDuration)));
            else
                totalSecondsTheSeverTaskShouldNotExceed = 1.5 * maxDuration + 20;

            // The comparison is strictly greater than, so a duration exactly at the limit passes.
            // A non-V2Resilient task past the limit is only logged as a would-be anomaly.
            var wouldExecutionTimeBeBroken = serverTask.GetDuration(clock.GetUtcTime()).TotalSeconds > totalSecondsTheSeverTaskShouldNotExceed;
            var anomalyBeRaised = wouldExecutionTimeBeBroken
                                  && serverTask.ExecutionPipeline == ExecutionPipeline.V2Resilient;
            return CreateAnomalyOrNoAnomaly(serverTask, totalSecondsTheSeverTaskShouldNotExceed, wouldExecutionTimeBeBroken, anomalyBeRaised, maxDuration, minDuration);
        }

        /// <summary>
        /// Always logs the limit and both flags, which keeps would-be anomalies on other pipelines
        /// visible; only isAnomaly decides the returned result.
        /// </summary>
        ExecutionAnomalyDetectionRuleResult CreateAnomalyOrNoAnomaly(ServerTask serverTask, double totalSecondsTheSeverTaskShouldNotExceed, bool wouldBeConsideredAnAnomaly, bool isAnomaly, int maxDuration, int minDuration)
        {
            logger
                .EnrichLoggerWithServerTaskDetailsForCompatibilityDetector(serverTask)
                .WithTheAbilityToEnableMonitoringFor(LogMessageKeys.ExecutionAnomalyDetectorRuleAdditionalInformation)
                .ForContext("AnomalyDetector", RuleName())
                .Information("Min execution time to be considered an anomaly {TimeToExceed} but this task ran for {ServerTaskDuration}." +
                             "Would be considered an anomaly {WouldBeConsideredAnAnomaly}. Will anomalyBeRaised {WillRaiseAnAnomaly}.",
                    totalSecondsTheSeverTaskShouldNotExceed,
                    serverTask.GetDuration(clock.GetUtcTime()).TotalSeconds,
                    wouldBeConsideredAnAnomaly,
                    isAnomaly);
            if (isAnomaly)
            {
                return ExecutionAnomalyDetectionRuleResult.AnomalyDetected(ExecutionAnomalyDescription.Create("ServerTask {ServerTaskId} ran for {ServerTaskDuration}s which is too long compared to previous runs. Previous maximum duration was {PreviousMaximumDuration}s, Previous minimum duration was {PreviousMinimumDuration}s.", serverTask.Id, serverTask.GetDuration(clock.GetUtcTime()).TotalSeconds, maxDuration, minDuration));
            }

            return ExecutionAnomalyDetectionRuleResult.NoAnomalyDetected();
        }

        (int maxDuration, int minDuration) GetPreviousRunRange(ServerTask[] previousRuns)
        {
            // Callers ensure the array is non-empty, because Max and Min throw on empty sequences.
            // The casts truncate fractional seconds toward zero.
            var maxDuration = (int)previousRuns.Max(z => z.GetDuration(clock.GetUtcTime()).TotalSeconds);
            var minDuration = (int)previousRuns.Min(z => z.GetDuration(clock.GetUtcTime()).TotalSeconds);
            return (maxDuration, minDuration);
        }
    }
}
