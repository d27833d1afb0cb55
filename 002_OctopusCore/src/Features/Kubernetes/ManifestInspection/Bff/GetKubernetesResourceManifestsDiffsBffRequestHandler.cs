/*
 * Builds a side-by-side comparison of the Kubernetes resource manifests recorded for two
 * deployments, grouped by deployment and by step. The handler loads both deployments with their
 * release versions, their deployment processes, the manifests and the resource statuses of the
 * target deployment. It then pairs each target manifest with its source counterpart and produces a
 * unified diff for each pair. Sensitive values are replaced by deterministic hashes while the
 * content loads. Those hashes are kept in an instance-level set, so the same handler instance must
 * load content before it sanitizes any diff or raw manifest text.
 */
using System.Collections.Concurrent;
using System.Linq.Expressions;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Deployments;
using Octopus.Core.Model.Kubernetes;
using CalvaDor.MessageContracts.Features.Kubernetes;
using CalvaDor.MessageContracts.Features.Projects;
using Octopus.Core.Features.Kubernetes.Diffing;
using Octopus.Core.Features.Kubernetes.ManifestInspection.Bff.MessageContracts;
using Octopus.Core.Features.Kubernetes.ManifestInspection.Bff.MessageContracts.Diffs;
using Octopus.Core.Features.Kubernetes.ManifestInspection.Bff.Mapping;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Shared.Diagnostics;
using Octopus.Shared.Security.Masking;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Kubernetes.ManifestInspection.Bff;

/// <summary>
/// Request handler whose only per-instance state is the set of sensitive-value hashes gathered
/// during a single Handle call.
/// </summary>
public class GetKubernetesResourceManifestsDiffsBffRequestHandler(
    IReadOnlyDocumentStore<Model.Projects.Release, CalvaDor.MessageContracts.Features.Projects.Releases.ReleaseId> releaseDocumentStore,
    IReadOnlyDocumentStore<Model.Projects.Deployment, CalvaDor.MessageContracts.Features.Projects.Releases.Deployments.DeploymentId> deploymentDocumentStore,
    IReadOnlyDocumentStore<Model.Projects.DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessDocumentStore,
    IReadOnlyDocumentStore<KubernetesResourceManifest, KubernetesResourceManifestId> resourceManifestDocumentStore,
    IReadOnlyDocumentStore<KubernetesTaskResourceStatus, KubernetesTaskResourceStatusId> resourceStatusDocumentStore,
    IKubernetesResourceManifestContentLoader kubernetesResourceManifestContentLoader)
    : IHandleRequest<GetKubernetesResourceManifestsDiffsBffRequest, GetKubernetesResourceManifestsDiffsBffResponse>
{
    /// <summary>
    /// Concurrent dictionary used as a set, because the masking callback can be invoked from the
    /// parallel content loader; the byte value is ignored.
    /// </summary>
    readonly ConcurrentDictionary<string, byte> sensitiveValuesHashes = new();

    /// <summary>
    /// Steps run in this order: the deployment rows, the processes, the manifest query, the
    /// statuses, the masked content, the pairing, the classification and then the grouping by step.
    /// </summary>
    public async Task<GetKubernetesResourceManifestsDiffsBffResponse> Handle(GetKubernetesResourceManifestsDiffsBffRequest request, CancellationToken cancellationToken)
    {
        // We will fetch the releases for each deployment to get the release version.
        // An alternative way is that we could look at the project version template and convert the properties from the deployment maybe.
        // There could be benefits to this, but we've went with the release version for now.
        // Benefits of going with the deployment approach are that we wouldn't need to do lookups for releases.
        var deploymentsWithReleases = await deploymentDocumentStore
            .Query()
            .Join(
                releaseDocumentStore.Query(),
                deployment => deployment.ReleaseId,
                release => release.Id,
                (deployment, release) => new { deployment, release })
            .Where(joined => joined.deployment.Id == request.FromDeploymentId
                        || joined.deployment.Id == request.ToDeploymentId)
            .Select(joined => new DeploymentQueryRow(joined.deployment, joined.release.Version))
            .ToListAsync(cancellationToken);

        // Direct comparison only requires two deployments; we have a different API for batch comparisons.
        if (deploymentsWithReleases.Count != 2)
        {
            // For example, if only the From deployment exists, Except leaves the To id and the
            // singular message names it.
            var missingIds = new[] { request.FromDeploymentId, request.ToDeploymentId }
                .Except(deploymentsWithReleases.Select(d => d.Deployment.Id)).ToList();
            throw new EntityNotFoundException(missingIds.Count > 1
                ? $"Deployments with Ids {string.Join(", ", missingIds.Select(id => $"'{id.Value}'"))} were not found."
                : $"Deployment with Id '{missingIds[0].Value}' was not found.");
        }

        // We need to fetch the step information to be able to create a structure that is easy to display.
        var deploymentProcesses = await deploymentProcessDocumentStore.GetManyAsync(
            deploymentsWithReleases.Select(d => new DeploymentProcessDatabaseId(d.Deployment.DeploymentProcessId)).ToList(),
            cancellationToken);

        // Still an unexecuted query; it is reused both in the status join and to materialise the
        // manifest list.
        var resourceManifests = resourceManifestDocumentStore.Query().OfType<DeploymentKubernetesResourceManifest>().Where(krm => krm.DeploymentId == request.FromDeploymentId || krm.DeploymentId == request.ToDeploymentId);
        // Statuses are only looked up for manifests of the To deployment, so summaries of the From
        // deployment get the default value.
        var resourceStatusLookup = await LoadResourceStatusLookup(request, resourceManifests, cancellationToken);
        var resources = await resourceManifests.ToListAsync(cancellationToken);
        // The masker callback records a hash for every sensitive value it meets, which fills
        // sensitiveValuesHashes before any sanitize call below.
        var rawContentLookup = await kubernetesResourceManifestContentLoader.LoadSafeManifestContentInParallelBatch(resources, new CustomStringMasker(MaskSensitiveValueAndStoreHash), cancellationToken);

        // Materialised once so that the group join and the removed-manifest pass below compare the
        // same object references.
        var fromResources = resources.Where(krm => krm.DeploymentId == request.FromDeploymentId).ToList();
        // Left join keyed by action, machine, name, namespace, group and kind: each To manifest
        // pairs with each matching From manifest, or with null when none matches. Two matching
        // From manifests yield two pairs.
        var manifestPairs = resources
            .Where(krm => krm.DeploymentId == request.ToDeploymentId)
            .ToList()
            .GroupJoin(
                fromResources,
                toManifest => (toManifest.DeploymentActionId, toManifest.MachineId, toManifest.Name, toManifest.KubernetesNamespace?.Value, toManifest.GroupVersionKind.Group, toManifest.GroupVersionKind.Kind),
                fromManifest => (fromManifest.DeploymentActionId, fromManifest.MachineId, fromManifest.Name, fromManifest.KubernetesNamespace?.Value, fromManifest.GroupVersionKind.Group, fromManifest.GroupVersionKind.Kind),
                (toManifest, fromManifestsJoin) => (toManifest, fromManifestsJoin)
            )
            .SelectMany(
                a => a.fromManifestsJoin.DefaultIfEmpty(),
                (a, fromManifest) => new ManifestPair(fromManifest, a.toManifest)
            ).ToList();

        // From manifests that appear in no pair become (From, null) pairs, which later classify as
        // removed; the check compares references and scans every pair for each manifest.
        manifestPairs.AddRange(fromResources.Where(m => manifestPairs.All(x => x.From != m))
            .Select(m => new ManifestPair(m, null)));

        var diffResources = new List<KubernetesResourceManifestDiffResource>();
        foreach (var (from, to) in manifestPairs)
        {
            // A manifest whose content the loader did not return is treated as having no raw text.
            var fromRaw = from is not null && rawContentLookup.TryGetValue(from.Id, out var f) ? f : null;
            var toRaw = to is not null && rawContentLookup.TryGetValue(to.Id, out var t) ? t : null;
            // Pairs with no content on either side produce no diff entry.
            if (string.IsNullOrEmpty(fromRaw) && string.IsNullOrEmpty(toRaw))
                continue;

            // The diff is built from the raw text that has not been sanitized yet, and the diff
            // itself is then sanitized with the collected hashes.
            var safeDiffUnifiedDiff = GetSafeUnifiedDiff(fromRaw ?? string.Empty, toRaw ?? string.Empty);
            // Both sides are sanitized after the diff so that the summaries show the same hashed
            // tokens as the diff.
            fromRaw = SanitizeWithHashedSensitiveValues(fromRaw);
            toRaw = SanitizeWithHashedSensitiveValues(toRaw);

            KubernetesResourceManifestDiffResource? resource = null;
            // A null diff is treated as unchanged, and the summary comes from the To side.
            if (to is not null && toRaw is not null && safeDiffUnifiedDiff is null)
            {
                resource = new UnchangedKubernetesResourceManifestDiffResource(
                    to.ToKubernetesResourceManifestSummaryResource(
                        toRaw,
                        resourceStatusLookup.GetValueOrDefault(to.Id)));
            }
            else if (from is not null && fromRaw is not null && to is null && toRaw is null && safeDiffUnifiedDiff is not null)
            {
                // A removed entry needs a From manifest with content and no To manifest at all.
                resource = new RemovedKubernetesResourceManifestDiffResource(
                    from.ToKubernetesResourceManifestSummaryResource(
                        fromRaw,
                        resourceStatusLookup.GetValueOrDefault(from.Id)),
                    safeDiffUnifiedDiff);
            }
            else if (from is null && fromRaw is null && to is not null && toRaw is not null && safeDiffUnifiedDiff is not null)
            {
                // An added entry needs a To manifest with content and no From manifest.
                resource = new AddedKubernetesResourceManifestDiffResource(
                    to.ToKubernetesResourceManifestSummaryResource(
                        toRaw,
                        resourceStatusLookup.GetValueOrDefault(to.Id)),
                    safeDiffUnifiedDiff);
            }
            else if (from is not null && fromRaw is not null && to is not null && toRaw is not null && safeDiffUnifiedDiff is not null)
            {
                // A changed entry needs both manifests, both texts and a non-null diff, and it
                // carries summaries of both sides.
                resource = new ChangedKubernetesResourceManifestDiffResource(
                    from.ToKubernetesResourceManifestSummaryResource(
                        fromRaw,
                        resourceStatusLookup.GetValueOrDefault(from.Id)),
                    to.ToKubernetesResourceManifestSummaryResource(
                        toRaw,
                        resourceStatusLookup.GetValueOrDefault(to.Id)),
                    safeDiffUnifiedDiff);
            }

            // Pairs that fit no branch are dropped; for example, when both manifests exist but the
            // To content is missing, the pair is not unchanged, removed, added or changed.
            if (resource is not null)
                diffResources.Add(resource);
        }

        // Each deployment row becomes one group, and groups without any diff entry are filtered
        // out.
        return new GetKubernetesResourceManifestsDiffsBffResponse(BuildDeploymentDiffResources(deploymentsWithReleases, deploymentProcesses, diffResources));
    }

    /// <summary>
    /// Builds one result per deployment row, listing its enabled, non-script Kubernetes actions as
    /// steps, each with the diff entries that belong to that action. Deployments whose steps all
    /// have no entries are removed by the final Where.
    /// </summary>
    static List<KubernetesResourceManifestDeploymentDiffsResource> BuildDeploymentDiffResources(
        IReadOnlyList<DeploymentQueryRow> deploymentRows,
        IReadOnlyList<DeploymentProcess> deploymentProcesses,
        List<KubernetesResourceManifestDiffResource> diffResources)
            => deploymentRows
                .Select(deploymentQueryRow =>
                {
                    var deployment = deploymentQueryRow.Deployment;
                    var releaseVersion = deploymentQueryRow.ReleaseVersion;
                    // When there is no iteration, the name is just the release version; for
                    // version "1.0.0" and iteration 2 it is "1.0.0 2".
                    var iteration = deployment.ExtractIterationFromName();
                    var iterationText = iteration != null ? $" {iteration}" : null;
                    var name = releaseVersion + iterationText;

                    // Single throws unless exactly one loaded process matches the deployment's
                    // process id.
                    var stepDiffs = deploymentProcesses
                        .Single(dp => dp.Id.ToString() == deployment.DeploymentProcessId)
                        .GetResolvedSteps()
                        .SelectMany((step, stepIdx) =>
                        {
                            var steps = new List<KubernetesStep>();
                            for (var actionIdx = 0; actionIdx < step.Actions.Count; actionIdx++)
                            {
                                var action = step.Actions[actionIdx];
                                if (action.IsDisabled || !action.IsNonScriptKubernetesAction())
                                    continue;

                                // Step numbers are 1-based and action numbers count disabled
                                // actions too; for example, the third action of the second step is
                                // "Step 2.3: <action name>", while a step with one action is "Step
                                // 2: <step name>".
                                var stepActionName = step.Actions.Count == 1
                                    ? $"Step {stepIdx + 1}: {step.Name}"
                                    : $"Step {stepIdx + 1}.{actionIdx + 1}: {action.Name}";

                                steps.Add(new KubernetesStep(stepActionName, action.Id.ToDeploymentActionId()));
                            }
                            return steps;
                        })
                        .Select(ks =>
                        {
                            // Entries are matched by action id and deployment id. Added, changed
                            // and unchanged entries carry To-side manifests, and removed entries
                            // carry From-side ones, so the From deployment only ever receives
                            // removed entries.
                            var diffs = diffResources.Where(diffResource => diffResource switch
                            {
                                AddedKubernetesResourceManifestDiffResource a => a.KubernetesResourceManifest.DeploymentActionId == ks.ActionId
                                                                       && a.KubernetesResourceManifest.DeploymentId == deployment.Id,
                                ChangedKubernetesResourceManifestDiffResource a => a.ToKubernetesResourceManifest.DeploymentActionId == ks.ActionId
                                                                                && a.ToKubernetesResourceManifest.DeploymentId == deployment.Id,
                                RemovedKubernetesResourceManifestDiffResource a => a.KubernetesResourceManifest.DeploymentActionId == ks.ActionId
                                                                                   && a.KubernetesResourceManifest.DeploymentId == deployment.Id,
                                UnchangedKubernetesResourceManifestDiffResource a => a.KubernetesResourceManifest.DeploymentActionId == ks.ActionId
                                                                                   && a.KubernetesResourceManifest.DeploymentId == deployment.Id,
                                _ => throw new ArgumentOutOfRangeException(nameof(diffResource))
                            }).ToList();
                            // A step with no matching entries is still listed at this point; only
                            // whole deployments are filtered later.
                            return new KubernetesResourceManifestDeploymentStepDiffsResource(
                                ks.StepActionName,
                                ks.ActionId,
                                diffs);
                        })
                        .ToList();
                    // The resource carries the deployment id, the display name and the step groups
                    // in process order.
                    return new KubernetesResourceManifestDeploymentDiffsResource(deployment.Id, name, stepDiffs);
                })
                .Where(d => d.StepDiffs.Any(sd => sd.DiffResources.Any()))
                .ToList();

    // We'll produce a unique string for each sensitive value we encounter
    // that's based on a deterministic hash of the value, which then gets used
    // in the diffs themselves. We have to do this because the diffs are generated
    // by a machine-readable format that expects regular spacing, and if we just replaced
    // the sensitive value with a masking character of some sort, it would break the
    // diff and make it unreadable.
    string MaskSensitiveValueAndStoreHash(string value)
    {
        // SHA-256 over the UTF-8 bytes, encoded as Base64, gives the same 44-character token for
        // the same secret, so an unchanged secret on both sides does not show up as a difference.
        var keyHash = Convert.ToBase64String(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value)));
        // TryAdd ignores duplicates, so a secret that occurs several times is stored once.
        sensitiveValuesHashes.TryAdd(keyHash, 1);
        return keyHash;
    }

    string? GetSafeUnifiedDiff(string fromManifest, string toManifest)
    {
        // Three lines of context around each change, with fixed file labels for the two sides.
        var unifiedDiff = UnifiedDiffGenerator.Generate(fromManifest ?? string.Empty, toManifest ?? string.Empty, 3, "a.txt", "b.txt");
        return SanitizeWithHashedSensitiveValues(unifiedDiff);
    }

    /// <summary>
    /// Masks every hash recorded so far in the given text, or returns null for null input.
    /// </summary>
    string? SanitizeWithHashedSensitiveValues(string? value)
    {
        if (value is null)
            return null;

        // The result is captured by the output callback; if the masker never invokes it, an empty
        // string is returned.
        var maskedValue = string.Empty;
        // The hash keys are copied into an array, so hashes added later do not affect this call.
        var sensitiveValueMasker = new SensitiveValueMasker(
            maskingOutput => maskedValue = maskingOutput,
            sensitiveValuesHashes.Keys.ToArray()
        );
        sensitiveValueMasker.SafeSanitize(value);
        // Flush follows SafeSanitize so that any buffered output reaches the callback before
        // maskedValue is returned.
        sensitiveValueMasker.Flush();
        return maskedValue;
    }

    /// <summary>
    /// Maps manifest ids of the To deployment to the status text of the matching resource status.
    /// </summary>
    async Task<Dictionary<KubernetesResourceManifestId, string>> LoadResourceStatusLookup(
        GetKubernetesResourceManifestsDiffsBffRequest request,
        IQueryable<DeploymentKubernetesResourceManifest> resourceManifestQuery,
        CancellationToken cancellationToken)
    {
        // Only statuses from the task that ran the To deployment are considered.
        var resourceStatuses = resourceStatusDocumentStore.Query()
            .Join(
                deploymentDocumentStore.Query(),
                kos => kos.TaskId.Value,
                deployment => deployment.TaskId,
                (kos, deployment) => new { kos, deployment }
            )
            .Where(joined => joined.deployment.Id == request.ToDeploymentId)
            .Select(joined => joined.kos);

        // The composite key mirrors the six-part pairing key, using the target id and the action
        // id values. ToDictionaryAsync expects a single status for each manifest id.
        return await resourceManifestQuery
            .Join(
                resourceStatuses,
                krm => new { TargetId = krm.MachineId, ActionID = krm.DeploymentActionId.Value, Name = krm.Name, Namespace = krm.KubernetesNamespace != null ? krm.KubernetesNamespace.Value : null, Group = krm.GroupVersionKind.Group, Kind = krm.GroupVersionKind.Kind },
                resourceStatus => new { resourceStatus.TargetId, ActionID = resourceStatus.ActionId, Name = resourceStatus.Name, Namespace = resourceStatus.Namespace, Group = resourceStatus.Group, Kind = resourceStatus.Kind },
                (krm, resourceStatus) => new { krm, resourceStatus }
            )
            .Where(x => x.krm.DeploymentId == request.ToDeploymentId)
            .Select(x => new { x.krm.Id, x.resourceStatus.Status })
            .ToDictionaryAsync(x => x.Id, x => x.Status, cancellationToken);
    }

    /// <summary>
    /// One row per requested deployment, holding the version of its release.
    /// </summary>
    record DeploymentQueryRow(Model.Projects.Deployment Deployment, string ReleaseVersion);

    /// <summary>
    /// Either side may be null: a null From means added and a null To means removed.
    /// </summary>
    record ManifestPair(KubernetesResourceManifest? From, KubernetesResourceManifest? To);

    /// <summary>
    /// Display label and action id of one step entry, which is used to attach diff entries.
    /// </summary>
    record KubernetesStep(string StepActionName, DeploymentActionId ActionId);
}
