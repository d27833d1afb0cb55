/*
 * Stops the V2 pipeline from taking on more concurrent work than a configured limit. When the
 * limiting feature toggle is on, it queries the server task store for every task executing on the
 * V2Resilient pipeline. It compares that count with a threshold from the provider and reports the
 * task as incompatible once the count has reached the limit, listing the running task IDs. With
 * the toggle off it reports no incompatibilities and queries nothing.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence;

namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Performance;

public class MaxExecutionsOnV2PipelineCompatibilityRule : IV2PipelineCompatibilityRule
{
    readonly LimitNumberOfConcurrentV2Process limitNumberOfV2ProcessAtATimeFeatureToggle;
    readonly IReadOnlyDocumentStore<ServerTask, string> serverTaskDocumentStore;
    readonly IMaxConcurrentTasksThresholdProvider maxConcurrentTasksThresholdProvider;

    public MaxExecutionsOnV2PipelineCompatibilityRule(
        LimitNumberOfConcurrentV2Process limitNumberOfV2ProcessAtATimeFeatureToggle,
        IReadOnlyDocumentStore<ServerTask, string> serverTaskDocumentStore,
        IMaxConcurrentTasksThresholdProvider maxConcurrentTasksThresholdProvider)
    {
        this.limitNumberOfV2ProcessAtATimeFeatureToggle = limitNumberOfV2ProcessAtATimeFeatureToggle;
        this.serverTaskDocumentStore = serverTaskDocumentStore;
        this.maxConcurrentTasksThresholdProvider = maxConcurrentTasksThresholdProvider;
    }

    public async Task<V2PipelineCompatibilityRuleResult> DetectIncompatibilitiesWithV2Pipeline(ServerTask serverTask, CancellationToken cancellationToken)
    {
        var isEnabled = await limitNumberOfV2ProcessAtATimeFeatureToggle.IsEnabled(cancellationToken);

        // Returning here skips both the task store query and the threshold lookup.
        if (!isEnabled)
            return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound();

        var otherV2ExecutionsCurrentlyRunning = await GetOtherV2ExecutionsCurrentlyRunning(cancellationToken);
        var threshold = await maxConcurrentTasksThresholdProvider.GetMaxConcurrentTasksThreshold(cancellationToken);
        // The test uses >=, so with a threshold of 3, three running V2 tasks already send this
        // task to v1 while two do not. A threshold of 0 blocks every task while the toggle is on.
        if (otherV2ExecutionsCurrentlyRunning.Count >= threshold)
        {
            var incompatibilityReasons = new List<IncompatibilityReason>
            {
                IncompatibilityReason.Create("The {ServerTaskName} server task should be executed in the v1 pipeline because: " +
                                             "the following server tasks {OtherServerTasks} are already running on V2.",
                    serverTask.Name, otherV2ExecutionsCurrentlyRunning)
            };
            return V2PipelineCompatibilityRuleResult.IncompatibilitiesFound(incompatibilityReasons.ToArray());
        }

        return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound();
    }

    async Task<List<string>> GetOtherV2ExecutionsCurrentlyRunning(CancellationToken cancellationToken)
    {
        // Matches tasks in Executing state on V2Resilient; the full documents are loaded and then
        // reduced to their IDs.
        var otherV2ServerTasksRunning = await serverTaskDocumentStore.Query().Where(x =>
            x.State == ServerTaskState.Executing &&
            x.ExecutionPipeline == ExecutionPipeline.V2Resilient
        ).ToListAsync(cancellationToken);
        // Only the IDs are kept, and they are what the incompatibility message lists as the tasks
        // already running.
        var otherV2TaskIds = otherV2ServerTasksRunning.Select(x => x.Id).ToList();
        return otherV2TaskIds;
    }

    public string RuleName()
    {
        return "MaxExecutionsOnV2Pipeline";
    }
}
