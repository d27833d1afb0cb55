/*
 * Carries one rule's verdict: whether an anomaly was found, and the descriptions to log for it.
 * The pipeline logs descriptions only when the flag is true, so descriptions on a false result are
 * never written.
 */
using System;

namespace Octopus.Core.Features.ServerTasks.ExecutionsV2Compatibility.AnomalyDetection;

public class ExecutionAnomalyDetectionRuleResult(bool anomalyDetectedInExecution, params ExecutionAnomalyDescription[] anomalyDescriptions)
{
    public bool AnomalyDetectedInExecution { get; } = anomalyDetectedInExecution;
    public ExecutionAnomalyDescription[] AnomalyDescriptions { get; } = anomalyDescriptions;

    public static ExecutionAnomalyDetectionRuleResult NoAnomalyDetected()
    {
        return new(false, Array.Empty<ExecutionAnomalyDescription>());
    }

    /// <summary>
    /// Called with no descriptions, the rule still counts as finding an anomaly but logs no
    /// warning.
    /// </summary>
    public static ExecutionAnomalyDetectionRuleResult AnomalyDetected(params ExecutionAnomalyDescription[] reasonsForIncompatibility)
    {
        return new(true, reasonsForIncompatibility);
    }
}
