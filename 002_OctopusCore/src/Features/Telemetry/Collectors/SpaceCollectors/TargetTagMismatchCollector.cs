/*
 * Computes telemetry on how well deployment targets' roles line up with their own tags and with
 * the tag names defined in target-scoped tag sets. Both public entry points narrow the two stores
 * to one space or to all space partitions and pass them to CollectMismatchTelemetry. That method
 * loads every target and every target-scoped tag set into memory and does all comparisons there.
 * Every name comparison ignores case, so "Web" and "web" count as one name. The result is a flat
 * dictionary of five counts whose keys are prefixed with TelemetryKey.
 */
using System;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.TagSets;
using Octopus.Core.Persistence;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CalvaDor.MessageContracts.Features.TagSets;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Telemetry.Collectors.SpaceCollectors
{
    public class TargetTagMismatchCollector : ISpaceTelemetryCollectionCollector
    {
        readonly IReadOnlyDocumentStore<DeploymentTarget, string> deploymentTargetStore;
        readonly IReadOnlyDocumentStore<TagSet, string> tagSetStore;

        public TargetTagMismatchCollector(IReadOnlyDocumentStore<DeploymentTarget, string> deploymentTargetStore, IReadOnlyDocumentStore<TagSet, string> tagSetStore)
        {
            this.deploymentTargetStore = deploymentTargetStore;
            this.tagSetStore = tagSetStore;
        }

        public string TelemetryKey => "targettagmismatch";

        public async Task<Dictionary<string, object>> CollectForSpace(SpaceId spaceId, CancellationToken cancellationToken)
            => await CollectMismatchTelemetry(deploymentTargetStore.ForSpace(spaceId), tagSetStore.ForSpace(spaceId), cancellationToken);

        public async Task<Dictionary<string, object>> CollectForAllSpaces(CancellationToken cancellationToken)
            => await CollectMismatchTelemetry(deploymentTargetStore.ForAllSpacePartitions(), tagSetStore.ForAllSpacePartitions(), cancellationToken);

        async Task<Dictionary<string, object>> CollectMismatchTelemetry(IReadOnlyDocumentStore<DeploymentTarget, string> scopedDeploymentTargetStore, IReadOnlyDocumentStore<TagSet, string> scopedTagSetStore, CancellationToken cancellationToken)
        {
            // Materialises all targets in scope; totaltargets is this list's count, including
            // targets with no roles.
            var deploymentTargets = await scopedDeploymentTargetStore.WithFullTableCache().Query().ToListAsync(cancellationToken);
            // Only tag sets whose Scopes include Target supply names, so a role matching a tag
            // only in a set with other scopes still counts as orphaned.
            var tagSets = await scopedTagSetStore.WithFullTableCache().Query().Where(ts => ts.Scopes.Contains(TagSetScopes.Target)).ToListAsync(cancellationToken);

            // Names from all sets merge into one case-insensitive set, so the same tag name in two
            // tag sets counts once in totalavailabletags.
            var tagsInTagSets = new HashSet<string>(tagSets.SelectMany(ts => ts.Tags).Select(t => t.Name), StringComparer.OrdinalIgnoreCase);
            var numberOfSyncMismatch = 0;
            var tagsUsedByTargets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var orphanRoles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var deploymentTarget in deploymentTargets)
            {
                // Roles and the target's own tag names become case-insensitive sets, so duplicates
                // and case differences don't make a mismatch; e.g. roles {web, DB} and tags {Web,
                // db} are equal.
                var tagSet = deploymentTarget.Roles.ToHashSet(StringComparer.OrdinalIgnoreCase);
                var targetTagSet = deploymentTarget.Tags.Select(t => t.TagName).ToHashSet(StringComparer.OrdinalIgnoreCase);

                if (!tagSet.SetEquals(targetTagSet))
                {
                    numberOfSyncMismatch += 1;
                }

                // Only roles feed the usage and orphan sets; the target's Tags are used only for
                // the mismatch check above.
                foreach (var role in tagSet)
                {
                    tagsUsedByTargets.Add(role);
                    if (!tagsInTagSets.Contains(role))
                    {
                        orphanRoles.Add(role);
                    }
                }
            }

            // A tag-set name is unused when no target lists it as a role; e.g. tag sets holding
            // {web, db, cache} and roles {web, api} give db and cache unused and api orphaned.
            var tagsInTagSetsButNotInUse = tagsInTagSets.Where(tagName => !tagsUsedByTargets.Contains(tagName)).ToList();

            return new Dictionary<string, object>
            {
                { $"{TelemetryKey}.targetswithsyncmismatch", numberOfSyncMismatch },
                { $"{TelemetryKey}.uniqueorphanroles", orphanRoles.Count },
                { $"{TelemetryKey}.unusedtagsintagsets", tagsInTagSetsButNotInUse.Count },
                { $"{TelemetryKey}.totaltargets", deploymentTargets.Count },
                { $"{TelemetryKey}.totalavailabletags", tagsInTagSets.Count },
            };
        }
    }
}
