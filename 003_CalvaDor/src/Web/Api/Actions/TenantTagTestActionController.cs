/*
 * Tests a filter made of tenant ids and tag names against every tenant the caller may view, and
 * returns one TagTestResult per tenant id. Three steps run in order on one shared dictionary:
 * tenants first match by id, then unmatched tenants collect the tags they lack for each tag set,
 * and finally, when tags were given, every tenant lacking none is marked as matched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Nevermore;
using Octopus.Core.Model.TagSets;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;

namespace CalvaDor.Web.Api.Actions
{
    public class TenantTagTestActionController
    {
        readonly IRelationalTransaction relationalTransaction;
        readonly ICanonicalTagNameMapper tagNameMapper;

        public TenantTagTestActionController(IRelationalTransaction relationalTransaction, ICanonicalTagNameMapper tagNameMapper)
        {
            this.relationalTransaction = relationalTransaction;
            this.tagNameMapper = tagNameMapper;
        }

        /// <summary>
        /// Null id or tag arrays count as empty. A null principal skips the TenantView check, so
        /// every tenant is tested.
        /// </summary>
        public Dictionary<string, TagTestResult> MatchTenantsWithTags(string[] tenantIds, string[] tags, IOctopusPrincipalInternal principal = null)
        {
            tenantIds = tenantIds ?? new string[0];
            tags = tags ?? new string[0];

            // All tenants are loaded first and the permission check is then done in memory, one
            // tenant at a time.
            var allTenants = relationalTransaction.Query<Tenant>().ToList()
                .Where(t => principal == null || principal.IsAuthorizedFor(Permission.TenantView, t.Id)).ToList();
            var result = GetInitialTenantMatches(tenantIds, allTenants);
            CheckTenantForMissingTags(tags, allTenants, result);
            FlagAsMatchedTenantsWithNoMissingTags(tags,result);

            return result;
        }

        Dictionary<string, TagTestResult> GetInitialTenantMatches(string[] tenantIds, List<Tenant> allTenants)
        {
            // Unmatched tenants get "No Filter Provided" when no ids were given, and "Tenant
            // Match" otherwise.
            var defaultMessage = tenantIds.Any() ? "Tenant Match" : "No Filter Provided";
            return allTenants.ToDictionary(tenant => tenant.Id,
                tenant => {
                    var isMatch = tenantIds.Contains(tenant.Id);
                    return new TagTestResult(isMatch)
                    {
                        Reason = isMatch ? null : defaultMessage
                    };
                });
        }

        void CheckTenantForMissingTags(string[] tags, List<Tenant> allTenants, Dictionary<string, TagTestResult> result)
        {
            // Tags are grouped by tag set: one tag from a set is enough, but every set must be
            // met. For example, with A/x, A/y and B/z, a tenant holding A/y but not B/z misses
            // only B/z.
            var groupedTagSets = tags.Select(CanonicalTagName.FromFormattedName)
                .Select(t => new {CanonicalTagName = t, TagId = tagNameMapper.GetTagIdFromCanonicalTagName(t.FormattedName)})
                .GroupBy(g => g.CanonicalTagName.TagSetName);

            // Tenants already matched by id are never checked for tags, so their MissingTags stays
            // empty.
            var tenantsMissingFilteredTags = allTenants.Where(t => !result[t.Id].IsMatched).ToList();
            foreach (var tagSetGroup in groupedTagSets)
            {
                var tagNameGroup = tagSetGroup.Select(t => t.CanonicalTagName.FormattedName).ToList();
                foreach (var tenant in tenantsMissingFilteredTags.Where(tenant => !tagSetGroup.Any(s => tenant.TenantTags.Contains(s.TagId))))
                {
                    result[tenant.Id].Reason = "Missing Tags";
                    // Every tag name in the unmet set is recorded, because any one of them would
                    // have satisfied it.
                    result[tenant.Id].MissingTags.AddRange(tagNameGroup);
                }
            }
        }

        void FlagAsMatchedTenantsWithNoMissingTags(string[] tags, Dictionary<string, TagTestResult> result)
        {
            // With no tags every MissingTags list is empty, so without this return every tenant
            // would be marked as matched.
            if (!tags.Any())
                return;

            foreach (var kvp in result.Where(kvp => !kvp.Value.MissingTags.Any()))
            {
                kvp.Value.Reason = null;
                kvp.Value.IsMatched = true;
            }
        }
    }
}
