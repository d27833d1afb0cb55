/*
 * Runs every registered compatibility rule against a server task, in the order given, and decides
 * whether the task may run on the V2 pipeline. Each rule's extra information and incompatibility
 * reasons are logged and turned into analytics events, and a rule without reasons adds a single
 * "no incompatibility" event. The task counts as compatible only if no rule reports an
 * incompatibility, and the remaining rules still run after one does. A summary event carrying all
 * collected rule events is then published through the mediator, and a failure there is logged
 * without changing the answer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Telemetry.SnapshotTelemetry.ExecutionsV2;
using Octopus.Core.Features.Telemetry.SnapshotTelemetry.ExecutionsV2.MessageContracts;
using Octopus.Core.Infrastructure.Logging;
using Octopus.Core.Model.ServerTasks;
using Octopus.Diagnostics.OpenTelemetry;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Helpers;
using Octopus.Time;
using Serilog;

namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector;

public class V2PipelineCompatibilityDetector : IV2PipelineCompatibilityDetector
{
    readonly IV2PipelineCompatibilityRule[] rules;
    readonly IMediator mediator;
    readonly IClock clock;
    readonly ILogger logger;


    public V2PipelineCompatibilityDetector(IEnumerable<IV2PipelineCompatibilityRule> rules,
        IMediator mediator,
        IClock clock,
        ILogger logger)
    {
        // The sequence is materialised once, so each call evaluates the same rules in the same
        // order.
        this.rules = rules.ToArray();
        this.mediator = mediator;
        this.clock = clock;
        this.logger = logger;
    }

    public async Task<bool> IsCompatible(ServerTask serverTask, CancellationToken cancellationToken)
    {
        using var activity = ActivitySources.Default.StartActivity(nameof(IsCompatible));
        
        var loggerWithServerTaskDetails = logger.EnrichLoggerWithServerTaskDetailsForCompatibilityDetector(serverTask);
        // Starts true, and any one rule reporting a reason turns it false for the rest of the
        // call.
        bool isCompatible = true;
        var compatibilityAnalyticsEvents = new List<V2CompatibilityRuleEvaluationEvent>();
        
        foreach (var executionsV2CompatibilityRule in rules)
        {
            using var activity2 = ActivitySources.Default.StartActivity(executionsV2CompatibilityRule.RuleName());
            // The elapsed time is read separately for each logger, so the second DurationMS also
            // includes the time spent logging extra information.
            var sw = Stopwatch.StartNew();
            var result =
                await executionsV2CompatibilityRule.DetectIncompatibilitiesWithV2Pipeline(serverTask, cancellationToken);
            var extraInformationLogger = loggerWithServerTaskDetails.WithTheAbilityToEnableMonitoringFor(LogMessageKeys.ExecutionPipelineSelectorAdditionalInformation)
                .ForContext("DurationMS", (long)sw.Elapsed.TotalMilliseconds);

            // Extra information is logged and recorded whether or not this rule found an
            // incompatibility.
            foreach (var additionalInformation in result.ExtraInformation)
            {
                additionalInformation.LogTo(extraInformationLogger, Serilog.Events.LogEventLevel.Information, executionsV2CompatibilityRule);
                compatibilityAnalyticsEvents.Add(additionalInformation.ToEvent(extraInformationLogger, executionsV2CompatibilityRule));
            }
            
            var incompatibilityLogger = loggerWithServerTaskDetails.WithTheAbilityToEnableMonitoringFor(LogMessageKeys.ExecutionPipelineSelectorRule)
                .ForContext("FoundIncompatibility", result.IncompatibilityWithV2PipelineFound)
                .ForContext("DurationMS", (long)sw.Elapsed.TotalMilliseconds);

            // This is true exactly when the result holds at least one incompatibility reason.
            if (result.IncompatibilityWithV2PipelineFound)
            {
                isCompatible = false;
                // Each reason is both logged and added as an analytics event, keeping logs and
                // telemetry in step.
                foreach (var r in result.ReasonsForIncompatibility)
                {
                    r.LogTo(incompatibilityLogger, Serilog.Events.LogEventLevel.Information, executionsV2CompatibilityRule);
                    compatibilityAnalyticsEvents.Add(r.ToEvent(incompatibilityLogger, executionsV2CompatibilityRule));
                }
            }
            else
            {
                incompatibilityLogger.Information(
                    "Rule {ExecV2CompatabilityRule} found no incompatibility for execution on the V2 Pipeline",
                    executionsV2CompatibilityRule.RuleName());
                // Adding an event here means every evaluated rule leaves at least one entry in the
                // published summary.
                compatibilityAnalyticsEvents.Add(
                    new V2CompatibilityRuleEvaluationEvent(
                        "Rule " + executionsV2CompatibilityRule.RuleName() +
                        " found no incompatibility for execution on the V2 Pipeline",
                        executionsV2CompatibilityRule.RuleName(),
                        new Dictionary<string, string>()));
            }
        }

        // Telemetry comes after the verdict is fixed, so an exception here is logged with the base
        // logger and the computed answer is still returned.
        try
        {
            var message = GetResultEvent(serverTask, isCompatible, compatibilityAnalyticsEvents, clock);
            await mediator.Publish(message, cancellationToken);
        }
        catch (Exception e)
        {
            logger.Error(e, "Failed to create telemetry event for Compatibility Detection");
        }

        return isCompatible;
    }

    /// <summary>
    /// Builds the summary from the task's identifiers, the overall verdict, every rule event in
    /// evaluation order, and the current UTC time from the injected clock.
    /// </summary>
    static ProcessExecutionCompatibilityDetectionRanEvent GetResultEvent(ServerTask serverTask, bool isCompatible,
        List<V2CompatibilityRuleEvaluationEvent> compatibilityRuleEvaluationEvents, IClock clock)
    {
        return new ProcessExecutionCompatibilityDetectionRanEvent(
            serverTask.SpaceId,
            serverTask.ProjectId,
            serverTask.RunbookId.ToRunbookId(),
            serverTask.MaybeGetDeploymentIdSafely(),
            serverTask.MaybeGetRunbookRunIdSafely(),
            serverTask.EnvironmentId,
            serverTask.Name,
            serverTask.Id.ToServerTaskId(),
            isCompatible,
            compatibilityRuleEvaluationEvents,
            clock.GetUtcTime());
    }
}
