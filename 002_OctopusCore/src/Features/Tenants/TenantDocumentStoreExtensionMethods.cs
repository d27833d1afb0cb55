using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Tenants
{
    public static class TenantDocumentStoreExtensionMethods
    {
        public static IReadOnlyList<Tenant> GetAllForProjectFromFullTableCache(this IReadOnlyDocumentStore<Tenant, string> documentStore, ProjectId projectId)
        {
            // Keeps tenants linked to the project through any of their project-environment
            // entries; tenants with no entries never match.
            Func<Tenant, bool> predicate = t => t.ProjectEnvironments.Any(p => p.ProjectId == projectId);
            // The predicate filters the cached full table, so the result follows the cache
            // contents rather than a fresh query.
            return documentStore.WithFullTableCache("https://code.example/server/pull/24144", predicate).Query()
                .ToList();
        }

        public static async Task<IReadOnlyList<Tenant>> GetAllForProjectFromFullTableCacheAsync(this IReadOnlyDocumentStore<Tenant, string> documentStore, ProjectId projectId, CancellationToken cancellationToken)
        {
            Func<Tenant, bool> predicate = t => t.ProjectEnvironments.Any(p => p.ProjectId == projectId);
            return await documentStore.WithFullTableCache("https://code.example/server/pull/24144", predicate).Query().ToListAsync(cancellationToken);
        }
    }
}
