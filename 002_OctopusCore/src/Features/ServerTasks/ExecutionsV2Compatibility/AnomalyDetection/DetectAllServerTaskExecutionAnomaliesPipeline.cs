/*
 * Runs each registered anomaly rule against one server task in turn and returns the runtime type
 * names of the rules that reported an anomaly. Each rule is timed and its outcome is logged
 * through a logger enriched with the task's details and flagged for monitoring. An anomaly's
 * descriptions are written as warnings, and a clean result as information. A rule that throws is
 * logged and skipped so the remaining rules still run, unless cancellation was requested, in which
 * case the exception propagates.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Infrastructure.Logging;
using Octopus.Core.Model.ServerTasks;
using Serilog;
using Serilog.Events;

namespace Octopus.Core.Features.ServerTasks.ExecutionsV2Compatibility.AnomalyDetection;

public class DetectAllServerTaskExecutionAnomaliesPipeline : IDetectAllServerTaskExecutionAnomaliesPipeline
{
    readonly IEnumerable<IDetectServerTaskExecutionAnomalyRule> detectors;
    readonly ILogger logger;

    public DetectAllServerTaskExecutionAnomaliesPipeline(IEnumerable<IDetectServerTaskExecutionAnomalyRule> detectors, ILogger logger)
    {
        this.detectors = detectors;
        this.logger = logger;
    }

    public async Task<List<string>> DetectAnomalies(ServerTask serverTask, CancellationToken cancellationToken)
    {
        // Only rules that completed and flagged an anomaly are added; rules that threw are absent.
        var rulesThatFoundAnomalies = new List<string>();
        var loggerWithServerTaskDetails = logger.EnrichLoggerWithServerTaskDetailsForCompatibilityDetector(serverTask);

        foreach (var detector in detectors)
        {
            var sw = Stopwatch.StartNew();
            try
            {
                var result = await detector.DetectAnomaly(serverTask, cancellationToken);

                // The elapsed time is read after the rule returns, so DurationMS covers the
                // DetectAnomaly call. Each rule builds its own logger from the enriched one, so
                // context values from one rule never carry into the next.
                var monitoringLogger = loggerWithServerTaskDetails.WithTheAbilityToEnableMonitoringFor(LogMessageKeys.ExecutionAnomalyDetectorRule)
                    .ForContext("FoundExecutionAnomaly", result.AnomalyDetectedInExecution)
                    .ForContext("DurationMS", (long)sw.Elapsed.TotalMilliseconds);

                if (result.AnomalyDetectedInExecution)
                {
                    // Stores the runtime type name, while the logged descriptions use
                    // detector.RuleName() for the detector property.
                    rulesThatFoundAnomalies.Add(detector.GetType().Name);

                    foreach (var anomalyDescription in result.AnomalyDescriptions)
                    {
                        anomalyDescription.LogTo(monitoringLogger, LogEventLevel.Warning, detector);
                    }
                }
                else
                {
                    monitoringLogger.Information("Execution Anomaly Detector {AnomalyDetector} found no anomaly", detector.GetType().Name);
                }
            }
            catch (Exception ex)
            {
                // Once the token is cancelled, any exception is rethrown rather than logged, which
                // ends the loop and discards the names gathered so far. Otherwise the failure is
                // logged and the next rule runs.
                if (cancellationToken.IsCancellationRequested)
                {
                    throw;
                }

                loggerWithServerTaskDetails.WithTheAbilityToEnableMonitoringFor(LogMessageKeys.ExecutionAnomalyDetectorError)
                    .ForContext("FailedAfterDurationMS", (long)sw.Elapsed.TotalMilliseconds)
                    .Warning(ex, "Execution Anomaly Detector {AnomalyDetector} throw an exception", detector.GetType().Name);
            }
        }
        
        // An empty list means no rule found an anomaly, including the cases where rules threw or
        // none are registered.
        return rulesThatFoundAnomalies;
    }
}
