/*
 * Counts how often deployment and runbook steps point at a library Git credential, split by
 * whether that credential has repository restrictions enabled. Non-frozen deployment and runbook
 * processes from the scoped stores are flattened into their actions. The primary Git dependency's
 * credential id is kept when its credential type is Library, and each distinct id is fetched once
 * from the credential store. Ids with no stored credential are dropped before counting. The same
 * pipeline serves a single space or all space partitions; only the store scoping passed in
 * differs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.GitCredentials.Spaces;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.Extensibility.HostServices.Model;
using CalvaDor.MessageContracts.Features.GitCredentials;

namespace Octopus.Core.Features.Telemetry.Collectors.SpaceCollectors;

public class GitCredentialReferenceByRestrictionCountCollector : ISpaceTelemetryCollectionCollector
{
    const string AllCountTelemetryKey = "stepsreferencinggitcredentials";
    const string RestrictionEnabledTelemetryKey = "stepsreferencinggitcredentialsbyrestriction.enabled";
    const string RestrictionDisabledTelemetryKey = "stepsreferencinggitcredentialsbyrestriction.disabled";
    
    readonly IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessDocumentStore;
    readonly IReadOnlyDocumentStore<RunbookProcess, RunbookProcessIdentifier> runbookProcessDocumentStore;
    readonly IReadOnlyDocumentStore<SpaceGitCredential, string> gitCredentialsDocumentStore;

    public GitCredentialReferenceByRestrictionCountCollector(
        IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessDocumentStore,
        IReadOnlyDocumentStore<RunbookProcess, RunbookProcessIdentifier> runbookProcessDocumentStore,
        IReadOnlyDocumentStore<SpaceGitCredential, string> gitCredentialsDocumentStore)
    {
        this.deploymentProcessDocumentStore = deploymentProcessDocumentStore;
        this.runbookProcessDocumentStore = runbookProcessDocumentStore;
        this.gitCredentialsDocumentStore = gitCredentialsDocumentStore;
    }

    /// <summary>
    /// The reported key is the total count key, which is also one of the three entries in the
    /// returned dictionary.
    /// </summary>
    public string TelemetryKey => AllCountTelemetryKey;

    public async Task<Dictionary<string, object>> CollectForSpace(SpaceId spaceId, CancellationToken cancellationToken)
    {
        return await GetGitCredentialReferenceByRestrictionCount(
            deploymentProcessDocumentStore.ForSpace(spaceId),
            runbookProcessDocumentStore.ForSpace(spaceId),
            gitCredentialsDocumentStore.ForSpace(spaceId),
            cancellationToken);
    }

    public async Task<Dictionary<string, object>> CollectForAllSpaces(CancellationToken cancellationToken)
    {
        return await GetGitCredentialReferenceByRestrictionCount(
            deploymentProcessDocumentStore.ForAllSpacePartitions(),
            runbookProcessDocumentStore.ForAllSpacePartitions(),
            gitCredentialsDocumentStore.ForAllSpacePartitions(),
            cancellationToken);
    }

    static async Task<Dictionary<string, object>> GetGitCredentialReferenceByRestrictionCount(
        IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentStore,
        IReadOnlyDocumentStore<RunbookProcess, RunbookProcessIdentifier> runbookStore,
        IReadOnlyDocumentStore<SpaceGitCredential, string> gitCredentialsStore,
        CancellationToken cancellationToken)
    {
        // Actions come from both process kinds, so a credential used by a deployment step and by a
        // runbook step is counted twice.
        var allActions = await GetAllActions(deploymentStore, runbookStore, cancellationToken);
        // Duplicates are kept on purpose: each action is one reference, so four actions using the
        // same credential add four to the totals.
        var allReferenceIds = allActions
            .Where(da => da.GitDependencies.HasPrimaryGitDependency() && da.GitDependencies.GetPrimaryGitDependency().GitCredentialType == GitCredentialType.Library)
            .Select(da => da.GitDependencies.GetPrimaryGitDependency().GitCredentialId)
            .ToArray();

        // Only the lookup is de-duplicated, so each credential document is read once however many
        // actions reference it.
        var credentialLookup = await CreateLookup(gitCredentialsStore, cancellationToken, allReferenceIds);

        // Every id in allReferenceIds is a key in the lookup because the lookup is built from
        // them, so the indexer cannot miss. Ids whose credential no longer exists map to null and
        // are filtered out. Example: three references to A (restricted), one to B (unrestricted)
        // and one to a deleted C give total 4, enabled 3, disabled 1.
        var gitCredentialSteps = allReferenceIds
            .Select(r => credentialLookup[r])
            .Where(g => g != null)
            .Select(g => g!)
            .ToList();

        // Enabled and disabled partition the resolved references, so their counts always sum to
        // the total.
        return new()
        {
            {
                AllCountTelemetryKey, gitCredentialSteps.Count
            },
            {
                RestrictionEnabledTelemetryKey, gitCredentialSteps.Count(c => c.RepositoryRestrictions.Enabled)
            },
            {
                RestrictionDisabledTelemetryKey, gitCredentialSteps.Count(c => !c.RepositoryRestrictions.Enabled)
            }
        };
    }

    /// <summary>
    /// Frozen processes are excluded in the query itself. Both process lists are cast to IProcess
    /// so they can be concatenated. Resolved steps are then expanded into their actions.
    /// </summary>
    static async Task<List<DeploymentAction>> GetAllActions(
        IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentStore,
        IReadOnlyDocumentStore<RunbookProcess, RunbookProcessIdentifier> runbookStore,
        CancellationToken cancellationToken)
    {
        var deploymentProcesses = await deploymentStore.Query().Where(p => p.IsFrozen == false).ToListAsync(cancellationToken);
        var runbookProcesses = await runbookStore.Query().Where(p => p.IsFrozen == false).ToListAsync(cancellationToken);
        var allProcesses = deploymentProcesses.Cast<IProcess>().Concat(runbookProcesses);
        return allProcesses.SelectMany(process => process.GetResolvedSteps(), (process, step) => new { process, step })
            .SelectMany(a => a.step.Actions, (a, action) => action).ToList();
    }

    /// <summary>
    /// Fetches one credential per distinct id, in sequence, awaiting each read before the next; a
    /// missing credential is stored as null rather than omitted.
    /// </summary>
    static async Task<Dictionary<GitCredentialId, SpaceGitCredential?>> CreateLookup(
        IReadOnlyDocumentStore<SpaceGitCredential, string> gitCredentialsStore,
        CancellationToken cancellationToken,
        GitCredentialId[] allReferenceIds)
    {
        // Without Distinct, Dictionary.Add would throw on the second reference to the same
        // credential.
        var distinctIds = allReferenceIds.Distinct();
        var lookup = new Dictionary<GitCredentialId, SpaceGitCredential?>();
        foreach (var id in distinctIds)
        {
            lookup.Add(id, await gitCredentialsStore.GetOrNullAsync(id.Value, cancellationToken));
        }

        return lookup;
    }
}
