/*
 * Turns role names into target tags by matching them, ignoring case, against the tag names of tag
 * sets that are in the target's space and scoped to targets. Each matched role yields one
 * TargetTag that holds the target id, the tag's canonical id and the role text as given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.TagSets;
using Octopus.Core.Model.TargetTags;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.TagSets;

namespace Octopus.Core.Features.Machines.DeploymentTargets
{
    public class TargetTagMapper : ITargetTagMapper
    {
        private IReadOnlyDocumentStore<TagSet, string> tagSetDocumentStore;

        public TargetTagMapper(IReadOnlyDocumentStore<TagSet, string> tagSetDocumentStore)
        {
            this.tagSetDocumentStore = tagSetDocumentStore;
        }

        public async Task<TargetTag[]> MapRolesToTargetTags(DeploymentTarget target, IEnumerable<string> roles, CancellationToken cancellationToken)
        {
            // A null roles sequence returns an empty array without querying the store.
            if (roles == null)
            {
                return [];
            }

            var tagSets = await tagSetDocumentStore
                .AsUserWithAllPermissions()
                .WithFullTableCache()
                .Query()
                .Where(ts => ts.SpaceId == target.SpaceId && ts.Scopes.Contains(TagSetScopes.Target))
                .ToListAsync(cancellationToken);

            // Indexing the lookup with a name that has no tag gives an empty group instead of
            // throwing. Example: the role web finds a tag named Web.
            var tags = tagSets
                .SelectMany(ts => ts.Tags.Select(tag => new { SetId = ts.Id, Tag = tag }))
                .ToLookup(x => x.Tag.Name, x => x, StringComparer.OrdinalIgnoreCase);

            var result = new List<TargetTag>();
            foreach (var role in roles)
            {
                var tag = tags[role].ToList();
                if (!tag.Any())
                {
                    continue;
                }

                // There could be multiple tags with the same name, but 
                // if they have the same canonical (unprefixed) name
                // we can use them interchangeably.
                var firstTag = tag.First();
                // Matched tags without a canonical id are skipped, like unmatched roles, so the
                // result can be shorter than roles. A role that appears twice gives two entries.
                if (firstTag.Tag.CanonicalId == null)
                {
                    continue;
                }
                
                result.Add(new TargetTag(target.Id, firstTag.Tag.CanonicalId.Value!, role));
            }

            return result.ToArray();
        }
    }
}
