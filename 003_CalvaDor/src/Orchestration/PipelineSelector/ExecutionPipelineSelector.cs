/*
 * Decides whether a server task runs on the v2 resilient pipeline (true) or the v1 pipeline
 * (false), logging the chosen pipeline and the reason at every exit except the first. The checks
 * run in a fixed order. Unsupported task types are rejected first. Next, a project's own opt-in
 * setting decides deployments and runbook runs. Then the compatibility detector runs if its toggle
 * is on, the resilient-executions toggle must be on, and finally the automatic selector toggle
 * chooses by compatibility unless a detected anomaly forces v1. HasProjectOptedIntoV2Pipeline
 * supplies a three-state answer, and only its null result lets the toggles decide.
 */
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2;
using Octopus.Core.Features.ServerTasks.ExecutionsV2Compatibility.AnomalyDetection;
using Octopus.Core.Infrastructure.Logging;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence;
using CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector;
using Octopus.Diagnostics.OpenTelemetry;
using Serilog;

namespace CalvaDor.Orchestration.PipelineSelector;

public class ExecutionPipelineSelector(
    ResilientExecutionsFeatureToggle resilientExecutionsFeatureToggle,
    EnableExecutionsV2CompatibilityDetectionFeatureToggle enableExecutionsV2CompatibilityDetectionFeatureToggle,
    EnableAutomaticPipelineSelectorFeatureToggle automaticPipelineSelectorFeatureToggle,
    IReadOnlyDocumentStore<Core.Model.Projects.Project, string> projectDocumentStore,
    IV2PipelineCompatibilityDetector v2PipelineCompatibilityDetector,
    IPreventExecutionOnV2PipelineWhenAnAnomalyExists preventExecutionOnV2PipelineWhenAnAnomalyExists,
    RespectAnomaliesDuringPipelineSelectionFeatureToggle respectAnomaliesDuringPipelineSelectionFeatureToggle,
    ILogger logger) : IExecutionsPipelineSelector
{
    public async Task<bool> ShouldUseExecutionsV2Pipeline(ServerTask serverTask, CancellationToken cancellationToken)
    {
        // The using declaration disposes the tracing activity on every return path below;
        // StartActivity returns null when no listener is attached, which the using tolerates.
        using var activity = ActivitySources.Default.StartActivity("ShouldUseExecutionsV2Pipeline");
        
        // Unsupported task types leave here before any project lookup, detector call or log entry.
        if (!serverTask.IsServerTaskTypeSupportedByEEPS())
            return false;
        
        // Stays null unless the detector runs, so the opt-in log entries record that compatibility
        // was never evaluated.
        bool? isCompatible = null;
        
        // Check if the project has opted into the v2 pipeline
        // If the project hasn't opted in, we will fall back to checking anomalies and/or compatibility.
        var hasProjectOptedIntoV2Pipeline = await HasProjectOptedIntoV2Pipeline(serverTask, cancellationToken);
        // The project setting only decides deployments and runbook runs; any other supported task
        // type falls through to the toggles even when the project exists.
        if (hasProjectOptedIntoV2Pipeline.HasValue && (serverTask.IsDeployment() || serverTask.IsRunbookRun()))
        {
            if (hasProjectOptedIntoV2Pipeline.Value)
            {
                logger.ForExecutionsPipelineSelectorOutcome(serverTask, isCompatible, ExecutionPipeline.V2Resilient).Information(
                    "The {ServerTaskName} server task should be executed in the v2 pipeline because: The project has opted into the V2 pipeline.", serverTask.Name);
                return true;
            }
            
            logger.ForExecutionsPipelineSelectorOutcome(serverTask, isCompatible, ExecutionPipeline.V1).Information(
                "The {ServerTaskName} server task should be executed in the v1 pipeline because: The project has opted into the V1 pipeline.", serverTask.Name);
            return false;
        }

        // Compatibility is computed before the resilient toggle is checked, so even the v1 outcome
        // logged below carries the detector's result.
        if (enableExecutionsV2CompatibilityDetectionFeatureToggle.IsEnabled)
        {
            isCompatible = await v2PipelineCompatibilityDetector.IsCompatible(serverTask, cancellationToken);
        }

        if (!resilientExecutionsFeatureToggle.IsEnabled)
        {
            logger.ForExecutionsPipelineSelectorOutcome(serverTask, isCompatible, ExecutionPipeline.V1).Information(
                "The {ServerTaskName} server task should be executed in the v1 pipeline because: The resilientExecutionsFeatureToggle is not enabled.",
                serverTask.Name);
            return false;
        }

        if (enableExecutionsV2CompatibilityDetectionFeatureToggle.IsEnabled)
        {
            if (await automaticPipelineSelectorFeatureToggle.IsEnabled(cancellationToken))
            {
                //we should only respect anomalies if they are actively being detected, they are sometimes turned off via a feature toggle.
                if (await respectAnomaliesDuringPipelineSelectionFeatureToggle.IsEnabled(cancellationToken) && isCompatible.GetValueOrDefault() && await preventExecutionOnV2PipelineWhenAnAnomalyExists.HasDetectedAnomalyFor(serverTask, cancellationToken))
                {
                    // Reached only when the respect toggle is on, the task is compatible and an
                    // anomaly exists; the && order skips the anomaly lookup for incompatible
                    // tasks, so the IsCompatible placeholder always renders "compatible" here.
                    logger.ForExecutionsPipelineSelectorOutcome(serverTask, isCompatible, ExecutionPipeline.V1)
                        .Information(
                            "Process is {IsCompatible} with the V2 pipeline and the AutomaticPipelineSelectorFeatureToggle is enabled, however since an anomaly was found it should be run using the {ExecutionPipeline} pipeline.",
                            isCompatible.GetValueOrDefault() ? "compatible" : "incompatible", "v1");
                    
                    return false;
                }

                // The same toggle guarded the detector call above, so isCompatible normally holds
                // a value; GetValueOrDefault maps null to false. Example: a compatible result
                // gives V2Resilient, logs "compatible" and "v2", and returns true.
                var pipeline = isCompatible.GetValueOrDefault() ? ExecutionPipeline.V2Resilient : ExecutionPipeline.V1;
                logger.ForExecutionsPipelineSelectorOutcome(serverTask, isCompatible, pipeline).Information(
                "Process is {IsCompatible} with the V2 pipeline and the AutomaticPipelineSelectorFeatureToggle is enabled, so it should be run using the {ExecutionPipeline} pipeline.", isCompatible.GetValueOrDefault() ? "compatible" : "incompatible", isCompatible.GetValueOrDefault() ? "v2" : "v1");
                return isCompatible.GetValueOrDefault();
            }
            
            logger.ForExecutionsPipelineSelectorOutcome(serverTask, isCompatible, ExecutionPipeline.V1).Information(
                "The {ServerTaskName} server task should be executed in the v1 pipeline because: The automaticPipelineSelectorFeatureToggle is not enabled.",
                serverTask.Name);
            return false;
        }

        logger.ForExecutionsPipelineSelectorOutcome(serverTask, isCompatible, ExecutionPipeline.V1).Information(
            "The {ServerTaskName} server task should be executed in the v1 pipeline because: The enableExecutionsV2CompatibilityDetectionFeatureToggle is not enabled.",
            serverTask.Name);
        return false;
    }

    /// <summary>
    /// Returns false when the task has no project id, which pins a deployment or runbook run to v1;
    /// returns null only when the project document is missing, letting the toggles decide;
    /// otherwise returns the project's own flag.
    /// </summary>
    private async Task<bool?> HasProjectOptedIntoV2Pipeline(ServerTask serverTask, CancellationToken cancellationToken)
    {
        if (serverTask.ProjectId is null)
            return false;

        var project = await projectDocumentStore.GetOrNullAsync(serverTask.ProjectId.Value, cancellationToken);
        if (project is null)
            return null;

        return project.ExecuteDeploymentsOnResilientPipeline;
    }
}
