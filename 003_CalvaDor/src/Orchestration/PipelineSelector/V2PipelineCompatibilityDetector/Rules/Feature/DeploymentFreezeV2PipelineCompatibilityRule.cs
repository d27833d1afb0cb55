/*
 * Blocks the V2 pipeline for a task when a deployment freeze is active for its project and
 * environment at the current UTC time. A task missing either id passes at once. For a tenanted
 * task, the tenant id is added to the freeze query.
 */
using Octopus.Core.Features.DeploymentFreezes;
using Octopus.Core.Model.DeploymentFreezes;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.DeploymentFreeze;
using Octopus.Time;

namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Feature;

public class DeploymentFreezeV2PipelineCompatibilityRule : IV2PipelineCompatibilityRule
{
    private readonly IClock clock;
    private readonly IDocumentStore<DeploymentFreeze, DeploymentFreezeId> deploymentFreezeDocumentStore;
    private readonly RecurringDeploymentFreezesFeatureToggle recurringDeploymentFreezesFeatureToggle;

    public DeploymentFreezeV2PipelineCompatibilityRule(IClock clock, 
        IDocumentStore<DeploymentFreeze, DeploymentFreezeId> deploymentFreezeDocumentStore, 
        RecurringDeploymentFreezesFeatureToggle recurringDeploymentFreezesFeatureToggle)
    {
        this.clock = clock;
        this.deploymentFreezeDocumentStore = deploymentFreezeDocumentStore;
        this.recurringDeploymentFreezesFeatureToggle = recurringDeploymentFreezesFeatureToggle;
    }

    public string RuleName()
    {
        return "DeploymentFreeze";
    }

    public async Task<V2PipelineCompatibilityRuleResult> DetectIncompatibilitiesWithV2Pipeline(ServerTask serverTask, CancellationToken cancellationToken)
    {
        // Awaiting a completed task only keeps the method async; everything below runs
        // synchronously.
        await Task.CompletedTask;
        
        // A freeze cannot be matched without both ids, so no incompatibility is reported.
        if (serverTask.ProjectId == null || serverTask.EnvironmentId == null)
        {
            return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound();
        }
        
        // The tenant overload is chosen only when the task has a tenant. Otherwise freezes are
        // matched on project and environment alone.
        var activeDeploymentFreezes = serverTask.TenantId == null
            ? deploymentFreezeDocumentStore.Query().GetActive(clock.GetUtcTime(), serverTask.ProjectId, serverTask.EnvironmentId)
            : deploymentFreezeDocumentStore.Query().GetActive(clock.GetUtcTime(), serverTask.TenantId, serverTask.ProjectId, serverTask.EnvironmentId);
        
        if (activeDeploymentFreezes.Count == 0)
        {
            return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound();
        }
                
        // The reason names the project and environment ids, not which freezes matched or how many.
        return V2PipelineCompatibilityRuleResult.IncompatibilitiesFound(IncompatibilityReason.Create([EEPSFeatures.DeploymentFreezes], "There is an active Deployment Freeze on the Project '{ProjectId}' in Environment '{EnvironmentId}'", serverTask.ProjectId, serverTask.EnvironmentId));
    }
}
