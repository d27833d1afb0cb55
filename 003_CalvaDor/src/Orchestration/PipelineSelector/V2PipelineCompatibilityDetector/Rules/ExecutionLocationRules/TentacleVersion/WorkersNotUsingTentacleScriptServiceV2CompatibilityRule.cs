/*
 * Reports workers whose Tentacle may not support ScriptServiceV2, limited to workers in pools that
 * the process's actions name. It collects each action's worker pool reference and resolves those
 * references to pool ids by id or by name. It then loads all workers and keeps those in any
 * resolved pool. The kept workers go to the shared extension with the label "worker". Findings are
 * attached as information only, and a missing process or no pool references ends early with no
 * incompatibilities.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Machines.Workers;
using Octopus.Core.Persistence;
using CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Helpers;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.WorkerPools;
using CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.ExecutionLocationRules.TentacleVersion;

namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.ExecutionLocationRules.TentacleVersion;

public class WorkersNotUsingTentacleScriptServiceV2CompatibilityRule : IV2PipelineCompatibilityRule
{
    private readonly ICompatibilityDetectorServerTaskDataProvider compatibilityDetectorServerTaskDataProvider;
    private readonly IReadOnlyDocumentStore<Worker, string> workerDocumentStore;
    private readonly IReadOnlyDocumentStore<WorkerPool, string> workerPoolDocumentStore;

    public WorkersNotUsingTentacleScriptServiceV2CompatibilityRule(
        ICompatibilityDetectorServerTaskDataProvider compatibilityDetectorServerTaskDataProvider, 
        IReadOnlyDocumentStore<Worker, string> workerDocumentStore,
        IReadOnlyDocumentStore<WorkerPool, string> workerPoolDocumentStore) 
    {
        this.compatibilityDetectorServerTaskDataProvider = compatibilityDetectorServerTaskDataProvider;
        this.workerDocumentStore = workerDocumentStore;
        this.workerPoolDocumentStore = workerPoolDocumentStore;
    }

    public string RuleName()
    {
        return "WorkersNotUsingScriptServiceV2";
    }

    public async Task<V2PipelineCompatibilityRuleResult> DetectIncompatibilitiesWithV2Pipeline(ServerTask serverTask, CancellationToken cancellationToken)
    {
        var process = await compatibilityDetectorServerTaskDataProvider.GetProcess(serverTask, cancellationToken);
        if (process is null)
        {
            return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound();
        }

        var workerPoolIdsOrNames = DetectWorkerPoolIdsUsedForDeployment(process);
        if (!workerPoolIdsOrNames.Any())
        {
            return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound();
        }

        // A reference may equal either a pool's id or its name. References that match no pool drop
        // out, and if none match, no workers are kept.
        var workerPoolIds = await workerPoolDocumentStore
            .WithFullTableCache("FTC used for speed")
            .Query()
            .Where(z => workerPoolIdsOrNames.Contains(z.Id) || workerPoolIdsOrNames.Contains(z.Name))
            .Select(z => z.Id)
            .ToArrayAsync(cancellationToken);

        var allWorkers = await workerDocumentStore
            .WithFullTableCache("FTC used for speed")
            .Query()
            .ToListAsync(cancellationToken);

        // Pool ids are compared as strings. A worker in pools A and B is kept when the resolved
        // ids include B, and it is listed once even when several of its pools match.
        var workers = allWorkers
            .Where(z => z.WorkerPoolIds.Select(s => s.ToString()).ToArray().Intersect(workerPoolIds).Any());

        return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound(
            MachinesNotSupportingScriptServiceV2Extensions
                .SelectInformationWhereMachineMayNotSupportScriptServiceV2(workers, "worker"));
    }

    /// <summary>
    /// Duplicates stay when several actions name the same pool; the Contains checks in the pool
    /// query are unaffected by them.
    /// </summary>
    private static string[] DetectWorkerPoolIdsUsedForDeployment(IProcess deploymentProcess)
    {
        var workerPoolIdsOrNames = new List<string>();
        foreach (var step in deploymentProcess.GetAllResolvedActions())
        {
            string? workerPoolIdOrName = step.WorkerPoolIdOrName?.ToString();
            
            // Null, empty or whitespace references are skipped, so actions without a pool add
            // nothing.
            if (!string.IsNullOrWhiteSpace(workerPoolIdOrName))
            {
                workerPoolIdsOrNames.Add(workerPoolIdOrName);
            }
        }

        return workerPoolIdsOrNames.ToArray();
    }
}
