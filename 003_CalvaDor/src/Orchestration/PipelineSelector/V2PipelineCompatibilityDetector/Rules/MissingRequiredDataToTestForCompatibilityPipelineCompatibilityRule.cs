/*
 * Checks that a server task's deployment or runbook run still has the stored records needed to
 * judge whether it can run on the V2 pipeline. For a deployment it loads a small projection of the
 * deployment. It then checks, in order, that the manifest variable set id is set, that the
 * variable set exists, and that the release exists. A runbook run gets the same checks except the
 * release one. Each failed check returns one incompatibility reason at once, so later queries are
 * skipped, and a task that passes every check it meets yields no incompatibilities.
 */
using System.Linq.Expressions;
using Octopus.Core.Extensions;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;

namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules;

public class MissingRequiredDataToTestForCompatibilityPipelineCompatibilityRule : IV2PipelineCompatibilityRule
{
    /// <summary>
    /// Read-only stores queried on every call; the rule keeps no other state between calls.
    /// </summary>
    readonly IReadOnlyDocumentStore<Core.Model.Projects.Deployment, MessageContracts.Features.Projects.Releases.Deployments.DeploymentId> deploymentDocumentStore;
    readonly IReadOnlyDocumentStore<Core.Model.Projects.RunbookRun, string> runbookRunDocumentStore;
    readonly IReadOnlyDocumentStore<Core.Model.Projects.Release, MessageContracts.Features.Projects.Releases.ReleaseId> releaseDocumentStore;
    readonly IReadOnlyDocumentStore<VariableSet, VariableSetIdentifier> variableSetDocumentStore;

    public MissingRequiredDataToTestForCompatibilityPipelineCompatibilityRule(
        IReadOnlyDocumentStore<Core.Model.Projects.Deployment, MessageContracts.Features.Projects.Releases.Deployments.DeploymentId> deploymentDocumentStore,
        IReadOnlyDocumentStore<Core.Model.Projects.RunbookRun, string> runbookRunDocumentStore,
        IReadOnlyDocumentStore<Core.Model.Projects.Release, MessageContracts.Features.Projects.Releases.ReleaseId> releaseDocumentStore,
        IReadOnlyDocumentStore<VariableSet, VariableSetIdentifier> variableSetDocumentStore
        )
    {
        this.deploymentDocumentStore = deploymentDocumentStore;
        this.runbookRunDocumentStore = runbookRunDocumentStore;
        this.releaseDocumentStore = releaseDocumentStore;
        this.variableSetDocumentStore = variableSetDocumentStore;
    }

    /// <summary>
    /// Fixed identifier reported for this rule, the same for every task checked.
    /// </summary>
    public string RuleName() => "ServerTaskHasRequiredDataToTestForCompatibility";

    /// <summary>
    /// Returns after the first missing item, so a result carries at most one reason even when
    /// several records are absent.
    /// </summary>
    public async Task<V2PipelineCompatibilityRuleResult> DetectIncompatibilitiesWithV2Pipeline(ServerTask serverTask,
        CancellationToken cancellationToken)
    {
        if (serverTask.IsDeployment())
        {
            // Projects only the two columns the later checks need; the null check below relies on
            // SingleOrDefaultAsync yielding null when no deployment matches the task's id.
            var deploymentProjection = await deploymentDocumentStore.Query()
                .Where(d => d.Id == serverTask.GetDeploymentId())
                .Select(d => new DeploymentProjection(d.ManifestVariableSetId, d.ReleaseId))
                .SingleOrDefaultAsync(cancellationToken);
            
            if (deploymentProjection == null)
            {
                return V2PipelineCompatibilityRuleResult.IncompatibilitiesFound(
                    IncompatibilityReason.Create<MessageContracts.Features.Projects.Releases.Deployments.DeploymentId>("Could not find Deployment {DeploymentId}", serverTask.GetDeploymentId()));
            }

            // Must run before the variable set query, because that query wraps this id in a
            // VariableSetDatabaseId.
            if (deploymentProjection.ManifestVariableSetId == null)
            {
                return V2PipelineCompatibilityRuleResult.IncompatibilitiesFound(
                    IncompatibilityReason.Create<MessageContracts.Features.Projects.Releases.Deployments.DeploymentId>("ManifestVariableSetId is null on {DeploymentId}", serverTask.GetDeploymentId()));
            }
            
            // Tests existence only with AnyAsync; the variable set itself is never loaded.
            var variableSetExists = await variableSetDocumentStore.Query()
                .Where(vs => vs.Id == new VariableSetDatabaseId(deploymentProjection.ManifestVariableSetId))
                .AnyAsync(cancellationToken);

            if (!variableSetExists)
            {
                return V2PipelineCompatibilityRuleResult.IncompatibilitiesFound(
                    IncompatibilityReason.Create("ManifestVariableSet {ManifestVariableSetId} on {ExecutionId} is could not be found", deploymentProjection.ManifestVariableSetId, serverTask.GetDeploymentId()));
            }
            
            // The boolean named release holds only whether a release with the deployment's
            // ReleaseId exists.
            var release = await releaseDocumentStore.Query()
                .Where(r => r.Id == deploymentProjection.ReleaseId)
                .AnyAsync(cancellationToken);

            if (!release)
            {
                return V2PipelineCompatibilityRuleResult.IncompatibilitiesFound(
                    IncompatibilityReason.Create<MessageContracts.Features.Projects.Releases.ReleaseId>("Could not find Release {ReleaseId}",
                        deploymentProjection.ReleaseId));
            }
        }

        // This is a separate if, not an else-if: a task that passes the deployment checks is still
        // tested here when IsRunbookRun also holds. A task that is neither kind skips both blocks.
        if (serverTask.IsRunbookRun())
        {
            // Loads only the manifest variable set id, since runbook runs get no release check.
            var runbookRunProjection = await runbookRunDocumentStore.Query()
                .Where(rr => rr.Id == serverTask.GetRunbookRunId())
                .Select(rr => new RunbookRunProjection(rr.ManifestVariableSetId))
                .SingleOrDefaultAsync(cancellationToken);
            
            if (runbookRunProjection == null)
            {
                return V2PipelineCompatibilityRuleResult.IncompatibilitiesFound(
                    IncompatibilityReason.Create<string>("Could not find RunbookRun {RunbookRunId}", serverTask.GetRunbookRunId()));
            }

            if (runbookRunProjection.ManifestVariableSetId == null)
            {
                return V2PipelineCompatibilityRuleResult.IncompatibilitiesFound(
                    IncompatibilityReason.Create<MessageContracts.Features.Projects.Releases.Deployments.DeploymentId>("ManifestVariableSetId is null on {DeploymentId}", serverTask.GetDeploymentId()));
            }
            
            // Same existence test as the deployment branch, keyed by the runbook run's manifest
            // variable set id.
            var variableSetExists = await variableSetDocumentStore.Query()
                .Where(vs => vs.Id == new VariableSetDatabaseId(runbookRunProjection.ManifestVariableSetId))
                .AnyAsync(cancellationToken);

            if (!variableSetExists)
            {
                return V2PipelineCompatibilityRuleResult.IncompatibilitiesFound(
                    IncompatibilityReason.Create("ManifestVariableSet {ManifestVariableSetId} on {ExecutionId} is could not be found", runbookRunProjection.ManifestVariableSetId, serverTask.GetDeploymentId()));
            }
        }
        // Reached when every applicable check passed or when the task is neither a deployment nor
        // a runbook run.
        return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound();
    }
}

/// <summary>
/// ManifestVariableSetId is nullable so that a missing id can be reported as its own reason instead
/// of failing the variable set lookup.
/// </summary>
record DeploymentProjection(string? ManifestVariableSetId, MessageContracts.Features.Projects.Releases.ReleaseId ReleaseId);
/// <summary>
/// Holds only the manifest variable set id selected from a runbook run.
/// </summary>
record RunbookRunProjection(string? ManifestVariableSetId);
