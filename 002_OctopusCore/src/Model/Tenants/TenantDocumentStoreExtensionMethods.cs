/*
 * Adds tenant lookups to a read-only tenant document store that accept either an id or a slug.
 * Each TenantIdOrSlug is turned into an id form and a slug form. A tenant matches if its Id equals
 * the id form or its Slug equals the slug form.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Model.Tenants;

public static class TenantDocumentStoreExtensionMethods
{
    public static async Task<IReadOnlyList<Tenant>> TryGetMany(this IReadOnlyDocumentStore<Tenant, string> documentStore,
        IReadOnlyCollection<TenantIdOrSlug> idOrSlugs, CancellationToken cancellationToken)
    {
        var asIds = idOrSlugs.Select(i => i.AsId()).ToList();
        var asSlugs = idOrSlugs.Select(i => i.AsSlug()).ToList();

        // Results are ordered by Id. Inputs that match no tenant are left out, so the list can be
        // shorter than the input and can be empty.
        return await documentStore.Query()
            .Where(t => asIds.Contains(t.Id) || asSlugs.Contains(t.Slug))
            .OrderBy(t => t.Id)
            .ToListAsync(cancellationToken);
    }

    public static async Task<Tenant> Get(this IReadOnlyDocumentStore<Tenant, string> documentStore,
        TenantIdOrSlug idOrSlug, CancellationToken cancellationToken)
    {
        var asId = idOrSlug.AsId();
        var asSlug = idOrSlug.AsSlug();

        // SingleOrDefaultAsync throws if more than one tenant matches, for example when one
        // tenant's Id equals the id form and another tenant's Slug equals the slug form.
        var tenant = await documentStore.Query()
            .Where(t => t.Id == asId || t.Slug == asSlug)
            .SingleOrDefaultAsync(cancellationToken);

        // When nothing matches, the lookup throws EntityNotFoundException tagged with the Tenant
        // type and the value that was asked for, rather than returning null.
        if (tenant == null)
            throw new EntityNotFoundException().WithEntityType<Tenant>().WithEntityId(idOrSlug);

        return tenant;
    }
}
