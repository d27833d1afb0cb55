/*
 * Builds a sorted list of target tags with duplicates removed regardless of case. It combines role
 * names from deployment targets in the given environments with, when the target tag sets toggle is
 * enabled, tag names from tag sets scoped to targets. GetAllTargetTagsForEnvironments queries the
 * targets and hands their roles to GetAllTargetTags, which merges in GetAllAvailableTargetTags.
 * Tag sets are read with all permissions and limited to the current space when the partition gives
 * one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.TagSets;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.TagSets;
using Octopus.Core.Persistence;
using Octopus.Core.Spaces;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.TagSets;

namespace Octopus.Core.Features.MachineRoles;

public class TargetTagProvider : ITargetTagProvider
{
    readonly IReadOnlyDocumentStore<TagSet, string> readOnlyTagSetStore;
    readonly IReadOnlyDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore;
    readonly TargetTagSetsFeatureToggle targetTagSetsFeatureToggle;
    readonly Lazy<ISpacePartition> spacePartition;

    public const string DefaultTagSetName = "[System] Target Tags";

    public TargetTagProvider(
        IReadOnlyDocumentStore<TagSet, string> readOnlyTagSetStore,
        IReadOnlyDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore,
        TargetTagSetsFeatureToggle targetTagSetsFeatureToggle,
        Lazy<ISpacePartition> spacePartition
    )
    {
        this.readOnlyTagSetStore = readOnlyTagSetStore;
        this.deploymentTargetDocumentStore = deploymentTargetDocumentStore;
        this.targetTagSetsFeatureToggle = targetTagSetsFeatureToggle;
        this.spacePartition = spacePartition;
    }

    public async Task<List<string>> GetAllTargetTagsForEnvironments(
        List<DeploymentEnvironmentId> visibleEnvironmentIds,
        bool asUserWithAllPermissions,
        CancellationToken cancellationToken
    )
    {
        // When the flag is set, the machine query ignores the caller's permissions; otherwise the
        // store is used as injected.
        var documentStore = asUserWithAllPermissions ?
            deploymentTargetDocumentStore.AsUserWithAllPermissions() :
            deploymentTargetDocumentStore;
        
        var rolesFromMachines = await documentStore
            .WithFullTableCache()
            .Query()
            .Where(machine => visibleEnvironmentIds.Any(id => machine.EnvironmentIds.Contains(id)))
            .SelectMany(m => m.Roles)
            .Distinct()
            .ToListAsync(cancellationToken);

        return await GetAllTargetTags(rolesFromMachines, cancellationToken);
    }
    
    async Task<HashSet<string>> GetAllAvailableTargetTags(CancellationToken cancellationToken)
    {
        var allTags = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (targetTagSetsFeatureToggle.IsEnabled)
        {
            var currentSpaceId = spacePartition.Value.GetSpaceIdOrNull<TagSet>();
            var query = readOnlyTagSetStore.AsUserWithAllPermissions()
                .WithFullTableCache()
                .Query()
                .Where(ts => ts.Scopes.Contains(TagSetScopes.Target));
            // With no current space id the filter is skipped, so target tag sets from every space
            // are included.
            if (currentSpaceId != null)
            {
                query = query.Where(ts => ts.SpaceId == currentSpaceId);
            }

            var tagSets = await query.ToListAsync(cancellationToken);

            foreach (var tagset in tagSets)
            {
                foreach (var tag in tagset.Tags)
                {
                    allTags.Add(tag.Name);
                }
            }
        }

        return allTags;
    }

    async Task<List<string>> GetAllTargetTags(
        IEnumerable<string> rolesFromMachines,
        CancellationToken cancellationToken
    )
    {
        // Machine roles go in first and the set ignores case, so if a target has "Web" and a tag
        // set has "web", the list keeps "Web".
        var allTags = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var role in rolesFromMachines)
        {
            allTags.Add(role);
        }

        if (targetTagSetsFeatureToggle.IsEnabled)
        {
            foreach (var tagName in await GetAllAvailableTargetTags(cancellationToken))
            {
                allTags.Add(tagName);
            }
        }

        // The returned list is sorted with the default string comparer, whatever order the roles
        // and tags were added in.
        return allTags.OrderBy(t => t).ToList();
    }
}
