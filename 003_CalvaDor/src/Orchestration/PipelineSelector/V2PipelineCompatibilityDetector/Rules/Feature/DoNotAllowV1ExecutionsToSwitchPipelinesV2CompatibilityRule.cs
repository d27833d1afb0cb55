/*
 * Blocks the V2 pipeline for a server task that may already have started on another pipeline,
 * judging only from the task's own pipeline and start time.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.ServerTasks;
using CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Helpers;

namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Feature;

public class DoNotAllowV1ExecutionsToSwitchPipelinesV2CompatibilityRule(ICompatibilityDetectorServerTaskDataProvider compatibilityDetectorServerTaskDataProvider) : IV2PipelineCompatibilityRule
{
    public async Task<V2PipelineCompatibilityRuleResult> DetectIncompatibilitiesWithV2Pipeline(ServerTask serverTask, CancellationToken cancellationToken)
    {
        // This lets the method satisfy the async signature while it completes synchronously.
        await Task.CompletedTask;
        if (MayPreviouslyHaveExecutedOnV1Pipeline(serverTask))
        {
            return V2PipelineCompatibilityRuleResult.IncompatibilitiesFound(IncompatibilityReason.Create("Can not run deployment on V2 pipeline if it has run on the V1 pipeline previously"));
        }

        return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound();
    }

    public string RuleName() => "DoNotAllowExecutionsFromV1PipelineToSwitchToV2Pipeline";
    
    bool MayPreviouslyHaveExecutedOnV1Pipeline(ServerTask serverTask)
    {
        // Any value other than V2Resilient counts as possibly V1. For example, a started
        // V2Resilient task passes, a started task on any other pipeline is rejected, and a task
        // with no StartTime passes whatever its pipeline.
        var executionPipelineMightBeV1 = serverTask.ExecutionPipeline != ExecutionPipeline.V2Resilient;
        var executionMayHaveStarted = serverTask.StartTime.HasValue;
        return executionPipelineMightBeV1 && executionMayHaveStarted;
    }
}
