/*
 * Reacts to every succeeded, failed or cancelled server task event by running the execution
 * anomaly detection pipeline on that task and storing a DetectedServerTaskAnomaly when any
 * detector rule reports a problem. All three handlers feed one method, which checks the feature
 * toggle, then the data-availability verifier, then reloads the task and passes it to the
 * pipeline. The outcome and elapsed time go to a monitoring-enabled log. Any exception is caught
 * and logged as a warning, so a detector error never fails the event handling.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using NodaTime;
using NServiceBus;
using Octopus.Core.ExecutionsV2;
using Octopus.Core.Features.ExecutionAnomalyDetection.MessageContracts;
using Octopus.Core.Features.ServerTasks.ExecutionsV2Compatibility.AnomalyDetection;
using Octopus.Core.Features.ServerTasks.MessageContracts;
using Octopus.Core.Infrastructure.Logging;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Core.Model.ExecutionAnomalyDetection;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.ServerTasks;
using Serilog;

namespace Octopus.Core.Features.ServerTasks.Rules.WhenAServerTaskIsCompleted
{
    // It's safe to execute on messagebus (Durability of events doesn't matter)
    [Endpoint("MessageBusEndpoint")]
    public class CircuitBreakOnBadExecutionV2Runs :
        IEventuallyHandleEvent<ServerTaskSucceededEvent>,
        IEventuallyHandleEvent<ServerTaskFailedEvent>,
        IEventuallyHandleEvent<ServerTaskCancelledEvent>
    {
        /// <summary>
        /// Reloads the task after the verifier has passed, because the pipeline and the anomaly
        /// record need the full document, not just its id.
        /// </summary>
        readonly IDocumentStore<ServerTask, string> serverTaskDocumentStore;
        readonly IAnomalyDetectorDataAvailableVerifier anomalyDetectorDataAvailableVerifier;
        readonly IClock clock;
        /// <summary>
        /// Only written by AddAnomaly, and only when at least one rule reported an anomaly.
        /// </summary>
        readonly IDocumentStore<DetectedServerTaskAnomaly, DetectedServerTaskAnomalyId> detectedServerTaskAnomalyStore;
        readonly IDetectAllServerTaskExecutionAnomaliesPipeline detectAllServerTaskExecutionAnomaliesPipeline;
        /// <summary>
        /// When off, the whole detection path is skipped and nothing is loaded or logged.
        /// </summary>
        readonly EnableExecutionsV2CompatibilityDetectionFeatureToggle enableExecutionsV2CompatibilityDetectionFeatureToggle;
        readonly ILogger logger;

        public CircuitBreakOnBadExecutionV2Runs(
            IDocumentStore<DetectedServerTaskAnomaly, DetectedServerTaskAnomalyId> detectedServerTaskAnomalyStore,
            IDocumentStore<ServerTask, string> serverTaskDocumentStore,
            IDetectAllServerTaskExecutionAnomaliesPipeline detectAllServerTaskExecutionAnomaliesPipeline,
            EnableExecutionsV2CompatibilityDetectionFeatureToggle enableExecutionsV2CompatibilityDetectionFeatureToggle,
            IAnomalyDetectorDataAvailableVerifier anomalyDetectorDataAvailableVerifier,
            IClock clock,
            ILogger logger)
        {
            this.serverTaskDocumentStore = serverTaskDocumentStore;
            this.anomalyDetectorDataAvailableVerifier = anomalyDetectorDataAvailableVerifier;
            this.clock = clock;
            this.detectedServerTaskAnomalyStore = detectedServerTaskAnomalyStore;
            this.detectAllServerTaskExecutionAnomaliesPipeline = detectAllServerTaskExecutionAnomaliesPipeline;
            this.enableExecutionsV2CompatibilityDetectionFeatureToggle = enableExecutionsV2CompatibilityDetectionFeatureToggle;
            this.logger = logger;
        }

        /// <summary>
        /// The three handlers are identical; supporting another completion event needs one more
        /// interface plus a Handle that delegates the same way.
        /// </summary>
        public async Task Handle(ServerTaskSucceededEvent e, CancellationToken cancellationToken)
        {
            await RaiseAnomalyIfTaskWasAbnormal(e.TaskId, cancellationToken);
        }

        public async Task Handle(ServerTaskFailedEvent e, CancellationToken cancellationToken)
        {
            await RaiseAnomalyIfTaskWasAbnormal(e.TaskId, cancellationToken);
        }

        public async Task Handle(ServerTaskCancelledEvent e, CancellationToken cancellationToken)
        {
            await RaiseAnomalyIfTaskWasAbnormal(e.TaskId, cancellationToken);
        }

        async Task RaiseAnomalyIfTaskWasAbnormal(ServerTaskId serverTaskId, CancellationToken cancellationToken)
        {
            // Started before the try so the catch block can also report how long the failing
            // attempt took.
            var sw = Stopwatch.StartNew();

            try
            {
                if (enableExecutionsV2CompatibilityDetectionFeatureToggle.IsEnabled)
                {
                    // Returns false when the task is missing, its type is unsupported, or its
                    // referenced space or project no longer exists; the verifier logs its own
                    // reason at verbose level, so nothing more is logged here.
                    var doesDataExistsForTheAnomalyDetectorToRun = await anomalyDetectorDataAvailableVerifier.
                        DoesDataExistsForTheAnomalyDetectorToRun(serverTaskId, cancellationToken);
                    if (!doesDataExistsForTheAnomalyDetectorToRun)
                    {
                        return;
                    }

                    // ServerTask should actually exist here as the rule query runs on the task updated event and we verified the data exists above (but test spies don't publish events)
                    var serverTask = await serverTaskDocumentStore.GetOrNullAsync(serverTaskId.Value, cancellationToken);
                    if (serverTask == null)
                    {
                        return;
                    }

                    // Yields the names of the rules that found anomalies; an empty result means
                    // the task looked normal.
                    var rulesThatFoundAnomalies = await detectAllServerTaskExecutionAnomaliesPipeline.DetectAnomalies(serverTask, cancellationToken); 
                    // Shared by both branches below, with the found/not-found flag already
                    // attached so monitoring can split outcomes on one property.
                    var loggerForOverallResult = logger.EnrichLoggerWithServerTaskDetailsForCompatibilityDetector(serverTask)
                        .WithTheAbilityToEnableMonitoringFor(LogMessageKeys.ExecutionAnomalyDetectorOutcome)
                        .ForContext("AnomalyDetectorFoundAnomalies", rulesThatFoundAnomalies.Any());
                    
                    if (rulesThatFoundAnomalies.Any())
                    {
                        // Rule names are joined into the stored reason, e.g. rules "A" and "B"
                        // give "A, B". The id is null when AddAnomaly skips recording, and the log
                        // below still runs with that null id.
                        var anomalyId = await AddAnomaly(serverTask, rulesThatFoundAnomalies.StringJoin(", "), cancellationToken);
                        
                        loggerForOverallResult
                            .ForContext("DetectedServerTaskAnomalyId", anomalyId)
                            .ForContext("DurationMS", (long)sw.Elapsed.TotalMilliseconds)
                            .Information("ServerTask {ServerTask} had anomalies detected by {AnomalyDetectors} when executed on ExecutionPipeline: {ExecutionPipeline}. ",
                                serverTask.Id,
                                rulesThatFoundAnomalies,
                                serverTask.ExecutionPipeline);
                    }
                    else
                    {
                        loggerForOverallResult
                            .ForContext("DurationMS", (long)sw.Elapsed.TotalMilliseconds)
                            .Information("ServerTask {ServerTask} had no anomalies detected when executed on ExecutionPipeline: {ExecutionPipeline}",
                                serverTask.Id,
                                serverTask.ExecutionPipeline);
                    }
                }
            }
            catch (Exception ex)
            {
                // Also catches cancellation; the SuppliedCancellationTokenCancelled property
                // separates a cancelled token from a real detector error.
                logger
                    .WithTheAbilityToEnableMonitoringFor(LogMessageKeys.ExecutionAnomalyDetectorError)
                    .ForContext("DurationMS", (long)sw.Elapsed.TotalMilliseconds)
                    .ForContext("SuppliedCancellationTokenCancelled", cancellationToken.IsCancellationRequested)
                    .Warning(ex, "Error while detecting anomalies for ServerTaskId {Task}", serverTaskId);
            }
        }

        /// <summary>
        /// Returns the new anomaly's id, or null when nothing was recorded.
        /// </summary>
        async Task<DetectedServerTaskAnomalyId?> AddAnomaly(ServerTask serverTask, string reasonToBreakTheCircuit, CancellationToken cancellationToken)
        {
            // If we are missing ProjectId and SpaceId for any reason (it really shouldn't but in some checks the data is optional)
            // do not record an anomoly to break the circuit.
            if (serverTask.ProjectId == null || serverTask.SpaceId == null)
            {
                return null;
            }

            // Logged before the store calls, so this line appears even if allocating or adding the
            // record then throws.
            logger.Information("Recording an anomaly for ServerTask {Task} (Type: {ServerTaskType} In Project {Project})",
                serverTask.Id,
                serverTask.Name,
                serverTask.ProjectId);

            // The id is allocated up front because the DetectedServerTaskAnomaly constructor
            // requires it, and it is returned so the caller's outcome log can reference the
            // record.
            var id = await detectedServerTaskAnomalyStore.AllocateId(cancellationToken);
            // The detection time comes from the injected IClock rather than system time, so it can
            // be controlled where the clock is substituted.
            var anomaly = new DetectedServerTaskAnomaly(id, serverTask.SpaceId, serverTask.ProjectId, reasonToBreakTheCircuit, serverTask.Name, serverTask.Id.ToServerTaskId(), serverTask.RunbookId, clock.GetCurrentInstant());
            await detectedServerTaskAnomalyStore.Add(anomaly, cancellationToken);

            return id;
        }
    }
}
