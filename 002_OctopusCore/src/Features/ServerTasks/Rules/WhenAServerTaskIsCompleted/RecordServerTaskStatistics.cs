/*
 * Handles the five task-ending domain events by recording completion statistics. Each handler
 * funnels into SafeLogStatsIfComplete, which catches and logs any exception so statistics
 * gathering does not propagate failures out of event handling. For a task in a completed state,
 * the code reads the last activity log node and turns each child step into a sorted key/value
 * dictionary, adding process step settings when the node name looks like "Step N:". It then writes
 * one summary log entry plus one entry per step. For deployments and runbook runs only, it finally
 * publishes a PerStepStatisticsComputedEvent through the mediator.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Telemetry.SnapshotTelemetry.ExecutionsV2.MessageContracts;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Infrastructure.Logging;
using Octopus.Core.Model;
using Octopus.Core.Model.Logging;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.ServerTasks;
using Octopus.Time;
using Serilog;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
using Octopus.Variables;
using Octopus.Variables.Special;
using Octopus.Core.Tasks;


namespace Octopus.Core.Features.ServerTasks.Rules.WhenAServerTaskIsCompleted
{
    /// <summary>
    /// This rule uses cross feature/package references and is the orchestration entry point
    /// for collecting data on server task completion.
    /// </summary>
    public class RecordServerTaskStatistics : IHandleDomainEvent<ServerTaskSucceededDomainEvent>,
        IHandleDomainEvent<ServerTaskFailedDomainEvent>,
        IHandleDomainEvent<ServerTaskCancelledDomainEvent>,
        IHandleDomainEvent<ServerTaskTimedOutDomainEvent>,
        IHandleDomainEvent<TaskMarkedAsNewStateDomainEvent>
    {
        /// <summary>
        /// Captures the number after "Step " and, because of the trailing .*, Replace rewrites the
        /// whole rest of the name: "Step 3: Deploy web" becomes "Step 3: &lt;User Step&gt;", and
        /// the ${1} replacement gives "3". It is not anchored at the start, so any text before
        /// "Step" survives both replacements.
        /// </summary>
        static readonly Regex StepRegex = new Regex(@"Step (\d+):.*");

        readonly ILogger logger;
        readonly IServerLogLookup serverLogLookup;
        readonly IServerTaskProcessProvider serverTaskProcessProvider;
        readonly IClock clock;
        readonly IMediator mediator;

        public RecordServerTaskStatistics(
            ILogger logger,
            IServerLogLookup serverLogLookup,
            IServerTaskProcessProvider serverTaskProcessProvider,
            IClock clock,
            IMediator mediator)
        {
            this.logger = logger;
            this.serverLogLookup = serverLogLookup;
            this.serverTaskProcessProvider = serverTaskProcessProvider;
            this.clock = clock;
            this.mediator = mediator;
        }

        public async Task Handle(ServerTaskSucceededDomainEvent domainEvent, CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
            await SafeLogStatsIfComplete(domainEvent.ServerTask, cancellationToken);
        }
        public async Task Handle(ServerTaskFailedDomainEvent domainEvent, CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
            await SafeLogStatsIfComplete(domainEvent.ServerTask, cancellationToken);
        }
        public async Task Handle(ServerTaskCancelledDomainEvent domainEvent, CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
            await SafeLogStatsIfComplete(domainEvent.ServerTask, cancellationToken);
        }
        public async Task Handle(ServerTaskTimedOutDomainEvent domainEvent, CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
            await SafeLogStatsIfComplete(domainEvent.ServerTask, cancellationToken);
        }
        public async Task Handle(TaskMarkedAsNewStateDomainEvent domainEvent, CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
            await SafeLogStatsIfComplete(domainEvent.ServerTask, cancellationToken);
        }

        /// <summary>
        /// Catches every exception, cancellation included, and logs it at Error level, so nothing
        /// thrown inside RecordStatsIfComplete escapes to the caller.
        /// </summary>
        public async Task SafeLogStatsIfComplete(ServerTask serverTask, CancellationToken cancellationToken)
        {
            try
            {
                await RecordStatsIfComplete(serverTask, cancellationToken);
            }
            catch (Exception e)
            {
                logger.Error(e, "Error occured while recording server task statistics");
            }
        }

        public async Task RecordStatsIfComplete(ServerTask serverTask, CancellationToken cancellationToken)
        {
            // States outside ServerTaskStates.Completed record nothing, so a
            // TaskMarkedAsNewStateDomainEvent moving a task to a non-completed state is ignored.
            if (!ServerTaskStates.Completed.Contains(serverTask.State))
                return;
            
            // Null when the summary could not be built; the logging and publishing below accept
            // null.
            var perStepData = await GetStepRunTimeSummary(serverTask, cancellationToken);

                // Base logger carrying task-level properties; queue time and duration come out
                // null for tasks that never started, see the Calculate methods.
                var log = logger
                .ForContextIfNotNull("Space", serverTask.SpaceId)
                .ForContextIfNotNull("Project", serverTask.ProjectId)
                .ForContextIfNotNull("Runbook", serverTask.RunbookId)
                .ForContextIfNotNull("ExecutionPipeline", serverTask.ExecutionPipeline)
                .ForContextIfNotNull("QueueTimeS", CalculateQueueTimeInSeconds(serverTask))
                .ForContextIfNotNull("DurationS", CalculateRunTimeInSeconds(serverTask))
                .ForContextIfNotNull("ServerTask", serverTask.Id)
                .ForContextIfNotNull("ServerTaskName", serverTask.Name)
                .ForContextIfNotNull("State", serverTask.State);

            // The summary entry carries the whole step list, and each step then also gets its own
            // entry built on the same base context.
            log.WithTheAbilityToEnableMonitoringFor(LogMessageKeys.ServerTaskCompletionStatistics)
                .ForContextIfNotNull("PerStepDetails", perStepData)
                .Information("Server Task {ServerTask} of type {ServerTaskName} completed in state {State}",
                    serverTask.Id, serverTask.Name, serverTask.State);

            // A null summary yields no step entries instead of an exception.
            foreach (var stepData in perStepData ?? [])
            {
                log.WithTheAbilityToEnableMonitoringFor(LogMessageKeys.ServerTaskCompletionStepStatistics)
                    .ForContextFromDictionary(stepData)
                    .Information("Step completion information");
            }

            // Runs after logging, so if publishing throws, the log entries are already written and
            // the exception is caught by SafeLogStatsIfComplete.
            await PublishStepStatisticsComputedEvent(serverTask, perStepData, cancellationToken);
        }

        private async Task PublishStepStatisticsComputedEvent(ServerTask serverTask, List<SortedDictionary<string, object>>? perStepData, CancellationToken cancellationToken)
        {
            // Other task types stop after logging; only deployments and runbook runs publish the
            // event.
            if (!serverTask.IsDeployment() && !serverTask.IsRunbookRun())
                return;

            // perStepData is passed as is, so the event carries null when the summary failed.
            var domainEvent = new PerStepStatisticsComputedEvent(
                serverTask.SpaceId,
                serverTask.ProjectId,
                serverTask.RunbookId.ToRunbookId(),
                serverTask.MaybeGetDeploymentIdSafely(),
                serverTask.MaybeGetRunbookRunIdSafely(),
                serverTask.EnvironmentId,
                serverTask.Name,
                serverTask.State.ToString(),
                serverTask.Id.ToServerTaskId(),
                serverTask.DurationSeconds,
                serverTask.ExecutionPipeline,
                perStepData,
                clock.GetUtcTime());

            await mediator.Publish(domainEvent, cancellationToken);
        }

        /// <summary>
        /// Returns null rather than throwing when any step fails, logging a warning instead.
        /// </summary>
        public async Task<List<SortedDictionary<string, object>>?> GetStepRunTimeSummary(ServerTask serverTask, CancellationToken cancellationToken)
        {
            try
            {
                // Verbose entries are excluded and at most one entry per node is fetched; only
                // node names, times and children are read below.
                var options = new ActivityLogOptions() { IncludeVerbose = false, MaxEntriesPerNode = 1 };
                // Last() takes the final top-level node; an empty log throws, lands in the catch
                // and gives null.
                var node = serverLogLookup.GetLogs(serverTask.GetCorrelationId(), serverTask.State, options).Last();
                var steps = node.Children;

                // The process may be null, in which case process step details are skipped.
                var process = await serverTaskProcessProvider.GetProcess(serverTask, cancellationToken);
                // Counts executed log nodes from 1, independently of the number in the node name.
                // Because it is incremented inside the lambda, the numbering relies on ToList
                // enumerating once, in order.
                var stepNumber = 1;
                return steps.Select(s =>
                {
                    var perStepData = new SortedDictionary<string, object>();
                    perStepData.Add("ExecutedStepNumber", $"{stepNumber++}");
                    // DateTime.ToString() formats with the current culture.
                    perStepData.Add("StepStartTime", s.Started.UtcDateTime.ToString());
                    var stepName = s.Name;
                    if (StepRegex.IsMatch(s.Name))
                    {
                        stepName = StepRegex.Replace(s.Name, "Step ${1}: <User Step>");
                        // The captured number is 1-based, so "Step 3" reads index 2, and the Count
                        // check skips details when the name points beyond the resolved steps. A
                        // name with text before "Step" leaves that text in the ${1} result,
                        // TryParse fails and details are skipped.
                        if (int.TryParse(StepRegex.Replace(s.Name, "${1}"), out var outStep) && process is not null && process.GetResolvedSteps().Count > outStep - 1)
                        {
                            var step = process.GetResolvedSteps()[outStep - 1];
                            AddProcessStepDetails(perStepData, step);
                        }
                    }

                    // SortedDictionary.Add throws on a duplicate key, so keys added here and in
                    // AddProcessStepDetails must stay distinct; a throw would null the whole
                    // summary.
                    perStepData.Add("StepName", stepName);
                    if (s.Ended.HasValue)
                    {
                        perStepData.Add("StepEndTime", s.Ended.Value.UtcDateTime.ToString());
                        // Rounded to whole seconds with Math.Round's default to-even rule: 12.6 s
                        // gives "13" and 12.5 s gives "12". Steps still running get neither an end
                        // time nor a duration.
                        perStepData.Add("StepDurationS", Math.Round((s.Ended.Value - s.Started).TotalSeconds).ToString());
                    }

                    return perStepData;
                })
                .ToList();
            }
            catch (Exception e)
            {
                logger.Warning(e, "Could not build step run time summary");
            }

            return null;
        }

        /// <summary>
        /// Adds the resolved step's settings; each per-action integer setting is gathered across
        /// all actions in the step, de-duplicated, sorted and comma-joined.
        /// </summary>
        private static void AddProcessStepDetails(SortedDictionary<string, object> data, DeploymentStep deploymentStep)
        {
            var windowSize = GetRollingDeploymentWindowSize(deploymentStep);
            var environments = GetActionEnvironments(deploymentStep);
            var timeout = GetIntPropertyValueForAllActions(deploymentStep, SpecialVariables.Action.ExecutionTimeout.Minutes);
            var retries = GetIntPropertyValueForAllActions(deploymentStep, SpecialVariables.Action.AutoRetry.MaximumCount);
            var retriesBackoff = GetIntPropertyValueForAllActions(deploymentStep, SpecialVariables.Action.AutoRetry.MinimumBackoff);

            data.Add("StepActionTypes", deploymentStep.Actions.Select(a => a.ActionType).ToArray());
            data.Add("WindowSize", windowSize);
            data.Add("StartTrigger", deploymentStep.StartTrigger);
            data.Add("RunCondition", deploymentStep.Condition);
            data.Add("Environments", environments);
            // For example, retries "3" and backoff "10" give "Count 3, 10s Backoff"; actions with
            // differing counts give joined lists such as "Count 2,3, 10s Backoff". The value is
            // empty when no action has a valid retry count.
            data.Add("Retries", string.IsNullOrWhiteSpace(retries) ? "" : $"Count {retries}, {retriesBackoff}s Backoff");
            // True if any action in the step is marked required.
            data.Add("Required", deploymentStep.Actions.Any(a => a.IsRequired));
            data.Add("Timeout", timeout);
        }

        static int GetRollingDeploymentWindowSize(DeploymentStep deploymentStep)
        {
            // Falls back to MaxParallelism.DefaultForDeployment when the property is missing, has
            // no value, or is not an integer.
            if (!deploymentStep.Properties.TryGetValue(SpecialVariables.Action.MaxParallelism, out var actionValue)
                || !actionValue.HasValue
                || !Int32.TryParse(actionValue.Value, out var actionWindowSize))
            {
                return MaxParallelism.DefaultForDeployment;
            }

            return actionWindowSize;
        }

        /// <summary>
        /// Prefers the sorted, de-duplicated union of included environments across actions, so
        /// actions with [B, A] and [A] give "A,B". Exclusions are listed only when no action
        /// includes any environment, and "All" is returned when there are neither.
        /// </summary>
        static string GetActionEnvironments(DeploymentStep deploymentStep)
        {
            var included = deploymentStep.Actions.SelectMany(a => a.Environments)
                .Distinct()
                .OrderBy(e => e)
                .ToList();

            if (included.Any())
                return string.Join(",", included);

            var excluded = deploymentStep.Actions.SelectMany(a => a.ExcludedEnvironments)
                .Distinct()
                .OrderBy(e => e)
                .ToList();

            if (excluded.Any())
                return "Excluding " + string.Join(",", excluded);

            return "All";
        }

        /// <summary>
        /// Missing or non-integer values are dropped by OfType&lt;int&gt;; action timeouts 30, 10
        /// and 30 give "10,30", and no valid values give an empty string.
        /// </summary>
        static string GetIntPropertyValueForAllActions(DeploymentStep deploymentStep, string property)
        {
            return string.Join(",", deploymentStep.Actions.Select(a => GetIntPropertyValueForAction(a, property))
                .OfType<int>()
                .Distinct().OrderBy(t => t));
        }

        static int? GetIntPropertyValueForAction(DeploymentAction action, string property)
        {
            if (!action.Properties.TryGetValue(property, out var actionValue)
                || !actionValue.HasValue
                || !Int32.TryParse(actionValue.Value, out var actionTimeout))
            {
                return null;
            }

            return actionTimeout;
        }

        private long? CalculateQueueTimeInSeconds(ServerTask serverTask)
        {
            if (!serverTask.StartTime.HasValue)
            {
                //Task not started, yet. We don't have an accurate idea of queue time.
                return null;
            }

            // Whole seconds from queueing to start, truncated by the cast, so 90.9 s gives 90.
            return (long)(serverTask.StartTime.Value - serverTask.QueueTime).TotalSeconds;
        }

        /// <summary>
        /// Null unless the task has both a start and a completion time; the cast truncates toward
        /// zero.
        /// </summary>
        private long? CalculateRunTimeInSeconds(ServerTask serverTask)
        {
            if (!serverTask.StartTime.HasValue)
            {
                //Task not started, yet. We don't have an accurate idea of run time.
                return null;
            }

            if (!serverTask.CompletedTime.HasValue)
            {
                //Task not completed, yet. We don't have an accurate idea of run time.
                return null;
            }

            return (long)(serverTask.CompletedTime.Value - serverTask.StartTime.Value).TotalSeconds;
        }

    }
}
