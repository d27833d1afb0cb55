/*
 * Stores and looks up OIDC identities attached to service accounts. Lookups match by service
 * account and issuer, narrowed further by subject for a single match, or fetch one identity by id.
 * Add, update and remove change stored identities, ids come from AllocateId, and Query exposes the
 * set for LINQ composition.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ServiceAccountOidcIdentities.MessageContracts;
using Octopus.Data.Model.User;

namespace Octopus.Core.Model.ServiceAccountOidcIdentities
{
    public interface IServiceAccountOidcIdentitiesRepository
    {
        /// <summary>
        /// The issuer is nullable here, unlike in the single-identity lookup below.
        /// </summary>
        Task<IReadOnlyCollection<ServiceAccountOidcIdentity>> GetMatchingOidcIdentities(IUser serviceAccount, Uri? issuer, CancellationToken cancellationToken);
        Task<ServiceAccountOidcIdentity?> GetMatchingOidcIdentity(IUser serviceAccount, Uri issuer, string subject, CancellationToken cancellationToken);
        /// <summary>
        /// Returns one page chosen by skip and take together with a total result count.
        /// </summary>
        Task<(IReadOnlyCollection<ServiceAccountOidcIdentity> items, int totalResults)> GetForServiceAccountWithCount(IUser serviceAccount, int skip, int take, CancellationToken cancellationToken);
        /// <summary>
        /// May return null when no identity has this id.
        /// </summary>
        Task<ServiceAccountOidcIdentity?> Get(ServiceAccountOidcIdentityId id, CancellationToken cancellationToken);
        Task Add(ServiceAccountOidcIdentity oidcIdentity, CancellationToken cancellationToken);
        Task Update(ServiceAccountOidcIdentity oidcIdentity, CancellationToken cancellationToken);
        Task Remove(ServiceAccountOidcIdentity oidcIdentity, CancellationToken cancellationToken);
        ValueTask<ServiceAccountOidcIdentityId> AllocateId(CancellationToken cancellationToken);
        IQueryable<ServiceAccountOidcIdentity> Query();
    }
}
