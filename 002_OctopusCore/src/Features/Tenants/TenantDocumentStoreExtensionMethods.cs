/*
 * Query helpers over the tenant document store. Two methods return the tenants linked to a project
 * through their project environments; they read through a full-table cache and filter in memory,
 * one synchronously and one asynchronously. ApplyFilter builds a deferred, composable query from a
 * cross-space summary request. It narrows by name, then by space, excluded space, ids and project
 * ids when each is given, and finally by included and excluded tags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Tenants.Bff.MessageContracts;
using Octopus.Core.Model;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Tenants
{
    public static class TenantDocumentStoreExtensionMethods
    {
        public static IReadOnlyList<Tenant> GetAllForProjectFromFullTableCache(this IReadOnlyDocumentStore<Tenant, string> documentStore, ProjectId projectId)
        {
            // The predicate is a Func rather than an expression, so it runs in memory over the
            // cached rows. A tenant matches if any of its project environments names the project.
            Func<Tenant, bool> predicate = t => t.ProjectEnvironments.Any(p => p.ProjectId == projectId);
            return documentStore.WithFullTableCache("https://code.example/server/pull/24144", predicate).Query()
                .ToList();
        }

        public static async Task<IReadOnlyList<Tenant>> GetAllForProjectFromFullTableCacheAsync(this IReadOnlyDocumentStore<Tenant, string> documentStore, ProjectId projectId, CancellationToken cancellationToken)
        {
            Func<Tenant, bool> predicate = t => t.ProjectEnvironments.Any(p => p.ProjectId == projectId);
            // Gives the same list as the synchronous version, materialised asynchronously and
            // stopping when the token is cancelled.
            return await documentStore.WithFullTableCache("https://code.example/server/pull/24144", predicate).Query().ToListAsync(cancellationToken);
        }

        /// <summary>
        /// The tenants that pass every filter of a cross-space summary request; an empty filter
        /// keeps every tenant. With allSpaces the space restriction is lifted first, so the
        /// space filters pick among all spaces.
        /// </summary>
        public static IQueryable<Tenant> ApplyFilter(this IReadOnlyDocumentStore<Tenant, string> documentStore, GetAllTenantSummariesAcrossAllSpacesBffRequest request, bool allSpaces)
        {
            var store = allSpaces ? documentStore.ForAllSpacePartitions() : documentStore;
            // The name filter is always applied; every later filter is added to this query only
            // when its request field is set.
            var query = store.Query().FilterByPartialName(request.FilterByName);

            // A null or empty string skips this filter. Space and excluded space can both apply;
            // naming the same space in both yields no tenants.
            if (!string.IsNullOrEmpty(request.FilterBySpace))
            {
                var spaceId = new SpaceId(request.FilterBySpace);
                query = query.Where(t => t.SpaceId == spaceId);
            }

            if (!string.IsNullOrEmpty(request.FilterByExcludedSpace))
            {
                var excludedSpaceId = new SpaceId(request.FilterByExcludedSpace);
                query = query.Where(t => t.SpaceId != excludedSpaceId);
            }

            // A null or empty Ids array skips the filter; otherwise only tenants whose Id is in
            // the array remain.
            if (request.Ids is { Length: > 0 })
            {
                var ids = request.Ids;
                query = query.Where(t => ids.Contains(t.Id));
            }

            if (request.FilterByProjectIds is { Count: > 0 })
            {
                // ToArray takes a new array of the project ids for the query to use. A tenant
                // passes if any of its project environments matches any listed id.
                var projectIds = request.FilterByProjectIds.ToArray();
                query = query.Where(t => t.ProjectEnvironments.Any(pe => projectIds.Contains(pe.ProjectId)));
            }

            // Tag filters run last. The query is returned unexecuted, so callers can add clauses
            // or paging before it runs.
            return query.FilterByTags(request.FilterByTags).FilterByExcludedTags(request.FilterByExcludedTags);
        }
    }
}
