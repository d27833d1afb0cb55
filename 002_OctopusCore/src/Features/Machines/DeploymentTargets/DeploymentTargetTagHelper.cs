using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.DeploymentTargetTags;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Database;
using Octopus.Core.RelationalStorage;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentTargetTag;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Machines.DeploymentTargets
{
    public static class DeploymentTargetTagHelper
    {
        public static async Task LinkNewTargetTags(IDocumentStore<DeploymentTargetTag, DeploymentTargetTagId> deploymentTargetTagDocumentStore,
            DeploymentTarget deploymentTarget,
            ICollection<DeploymentTargetTagId> commandTargetTags, CancellationToken cancellationToken)
        {
            // Step 1: Verify that all supplied tags exist
            var tags = await deploymentTargetTagDocumentStore.AsUserWithAllPermissions()
                .Query()
                .Where(x => commandTargetTags.Contains(x.Tag))
                .ToListAsync(cancellationToken);

            // A duplicate id in commandTargetTags makes the counts differ even when every tag
            // exists, so the request is rejected with an empty list of missing tags.
            if (tags.Count != commandTargetTags.Count)
                throw new DomainException("The following target tags were not found: " +
                                          string.Join(',', commandTargetTags.Select(x => x.Value).Except(tags.Select(x => x.Tag.Value))));

            // Step 2: Now store separate linkages for each target tag
            foreach (var tag in tags)
            {
                // Each tag document holds its own machine links, so every tag is updated and saved
                // on its own; a failure partway leaves the earlier tags already linked.
                tag.LinkDeploymentTarget(new DeploymentTargetTagMachine(tag.Tag, deploymentTarget.Id.ToMachineId(), tag.SpaceId));
                await deploymentTargetTagDocumentStore.AsUserWithAllPermissions().Update(tag, cancellationToken);
            }
        }

        public static async Task UnlinkRemovedTags(
            IDocumentStore<DeploymentTargetTag, DeploymentTargetTagId> deploymentTargetTagDocumentStore, MachineId machineId,
            IEnumerable<DeploymentTargetTagId> requestedTags, IEnumerable<DeploymentTargetTagId> existingTags, CancellationToken cancellationToken)
        {
            // Only tags the machine had before and no longer requests are unlinked; if nothing is
            // removed, the query returns no tags and nothing is saved.
            var tagsInExistingButNotInRequested = existingTags.Except(requestedTags).ToList();
            var tags = await deploymentTargetTagDocumentStore.AsUserWithAllPermissions().Query()
                .Where(x => tagsInExistingButNotInRequested.Contains(x.Tag)).ToListAsync(cancellationToken);
            foreach (var tag in tags)
            {
                tag.UnlinkDeploymentTarget(new DeploymentTargetTagMachine(tag.Tag, machineId, tag.SpaceId));
                await deploymentTargetTagDocumentStore.AsUserWithAllPermissions().Update(tag, cancellationToken);
            }
        }

        /// <summary>
        /// Returns the roles in request order, each spelled the way a deployment target already
        /// spells it when any does, otherwise as given, with whitespace trimmed.
        /// </summary>
        public static async Task<IReadOnlyCollection<string>> NormalizeRoles(IReadOnlyDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore,
            ICollection<string> commandRoles, CancellationToken cancellationToken)
        {
            // Removing a role from this set as soon as a target is found to carry it lets the
            // cache filter stop matching on roles already resolved.
            var rolesYetToBeNormalized = commandRoles.ToHashSet(StringComparer.OrdinalIgnoreCase);
            var result = (await deploymentTargetDocumentStore
                    .WithFullTableCache(null, d => d.Roles.Any(r => rolesYetToBeNormalized.Remove(r)))
                    .AsUserWithAllPermissions()
                    .Query()
                    .Select(d => d.Roles)
                    .ToListAsync(cancellationToken))
                .SelectMany(rc => (IEnumerable<string>)rc).ToArray();

            // Roles differing only in case collapse to the first spelling met, so "Web" and "web"
            // on two targets map to whichever came first.
            var existingRoles = result.Distinct(StringComparer.OrdinalIgnoreCase)
                .ToDictionary(r => r.ToLowerInvariant(), r => r);

            // Lookup is by the lowercased role, so "WEB" finds the stored "Web" and returns "Web";
            // the trim applies only after the lookup.
            return commandRoles.Select(role => existingRoles.ContainsKey(role.ToLowerInvariant()) ? existingRoles[role.ToLowerInvariant()].Trim() : role.Trim()).ToArray();
        }

        public static async Task CreateTargetTags(IDocumentStore<DeploymentTargetTag, DeploymentTargetTagId> deploymentTargetTagDocumentStore,
            SpaceId currentSpaceId,
            IEnumerable<string> requestedTags, CancellationToken cancellationToken)
        {
            var typedTags = requestedTags.Select(x => x.ToDeploymentTargetTagId()).ToList();
            var dbContext = (await deploymentTargetTagDocumentStore.AsUserWithAllPermissions().GetQueryExecutorAsync(cancellationToken)).DbContext;

            // This statement uses an optimistic locking approach in order to attempt to scale well, we could have done the select first check if exist and then perform insert
            // but this was implemented as part of a wider work to support parallel deployments and avoid unnecessary IO under increased contention.

            // For our use case the risk of race conditions is advanced the statement protects against unique key constraint violations:
            // * we might not have links after the request is serviced
            // * one of the 2 parallel requests will fail with a hard crash and the project will need to redeploys in the worst case scenario.
            foreach (var tag in typedTags)
            {
                // MERGE inserts the tag only when no row with this tag and space exists, so an
                // existing tag is left unchanged and the statement may run again safely.
                await dbContext.Database.ExecuteNonQueryAsync(
                    @"MERGE INTO [dbo].[DeploymentTargetTag] AS Target
USING (SELECT @tag AS Tag, @spaceId AS SpaceId) AS Source
ON (Target.Tag = Source.Tag AND Target.SpaceId = Source.SpaceId)
WHEN NOT MATCHED THEN
    INSERT (Tag, SpaceId)
    VALUES (Source.Tag, Source.SpaceId);",
                    cancellationToken,
                    new CommandParameterValues
                    {
                        { "tag", tag },
                        { "spaceId", currentSpaceId }
                    }
                );
            }
        }
    }
}
