// Missing project class (registered in ModellingDomainModule): written from the calls of the service account OIDC identity handlers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ServiceAccountOidcIdentities.MessageContracts;
using Octopus.Core.Persistence;
using Octopus.Data.Model;
using Octopus.Data.Model.User;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Model.ServiceAccountOidcIdentities
{
    /// <summary>
    /// Keeps the identities in the document store; the issuer is compared in its normalised form
    /// (no trailing slash), as the identity shows it.
    /// </summary>
    public class ServiceAccountOidcIdentitiesRepository : IServiceAccountOidcIdentitiesRepository
    {
        /// <summary>
        /// The repository's only state; every read and write goes through this store.
        /// </summary>
        readonly IDocumentStore<ServiceAccountOidcIdentity, ServiceAccountOidcIdentityId> store;

        public ServiceAccountOidcIdentitiesRepository(IDocumentStore<ServiceAccountOidcIdentity, ServiceAccountOidcIdentityId> store)
        {
            this.store = store;
        }

        /// <summary>
        /// Loads all of the account's identities, then filters by issuer in memory. A null issuer
        /// returns them unfiltered. The comparison is ordinal on the normalised form, so a trailing
        /// slash on either side is ignored but a difference in case is not.
        /// </summary>
        public async Task<IReadOnlyCollection<ServiceAccountOidcIdentity>> GetMatchingOidcIdentities(IUser serviceAccount, Uri? issuer, CancellationToken cancellationToken)
        {
            var identities = await ForServiceAccount(serviceAccount).ToListAsync(cancellationToken);
            if (issuer == null) return identities;

            var normalizedIssuer = Normalize(issuer);
            return identities.Where(x => string.Equals(x.NormalizedIssuer, normalizedIssuer, StringComparison.Ordinal)).ToList();
        }

        /// <summary>
        /// Reuses the issuer filter and then matches the subject ordinally. If two identities share
        /// the issuer and subject, the first one in load order is returned. Null means no identity
        /// matches.
        /// </summary>
        public async Task<ServiceAccountOidcIdentity?> GetMatchingOidcIdentity(IUser serviceAccount, Uri issuer, string subject, CancellationToken cancellationToken)
        {
            var identities = await GetMatchingOidcIdentities(serviceAccount, issuer, cancellationToken);
            return identities.FirstOrDefault(x => string.Equals(x.Subject, subject, StringComparison.Ordinal));
        }

        public async Task<(IReadOnlyCollection<ServiceAccountOidcIdentity> items, int totalResults)> GetForServiceAccountWithCount(IUser serviceAccount, int skip, int take, CancellationToken cancellationToken)
        {
            // Sorting by Name before skip and take keeps the pages in a stable order. totalResults
            // counts all of the account's identities, not just the page.
            var (items, totalResults) = await ForServiceAccount(serviceAccount).OrderBy(x => x.Name).ToListWithCountAsync(skip, take, cancellationToken);
            return (items, totalResults);
        }

        public async Task<ServiceAccountOidcIdentity?> Get(ServiceAccountOidcIdentityId id, CancellationToken cancellationToken)
        {
            // Returns null, rather than throwing, when the id is not stored.
            return await store.GetOrNullAsync(id, cancellationToken);
        }

        public Task Add(ServiceAccountOidcIdentity oidcIdentity, CancellationToken cancellationToken)
            => store.Add(oidcIdentity, cancellationToken);

        public Task Update(ServiceAccountOidcIdentity oidcIdentity, CancellationToken cancellationToken)
            => store.Update(oidcIdentity, cancellationToken);

        public Task Remove(ServiceAccountOidcIdentity oidcIdentity, CancellationToken cancellationToken)
            => store.Remove(oidcIdentity, cancellationToken);

        public ValueTask<ServiceAccountOidcIdentityId> AllocateId(CancellationToken cancellationToken)
            => store.AllocateId(cancellationToken);

        public IQueryable<ServiceAccountOidcIdentity> Query() => store.Query();

        IQueryable<ServiceAccountOidcIdentity> ForServiceAccount(IUser serviceAccount)
        {
            // Throws InvalidCastException for a user that does not implement IId<UserId>.
            var serviceAccountId = ((IId<UserId>)serviceAccount).Id;
            return store.Query().Where(x => x.ServiceAccountId == serviceAccountId);
        }

        /// <summary>
        /// This must produce the same string as ServiceAccountOidcIdentity.NormalizedIssuer, or no
        /// stored identity will match. Uri prints a host-only issuer with a trailing slash, so
        /// trimming lets it equal the same issuer written without one.
        /// </summary>
        static string Normalize(Uri issuer) => issuer.ToString().TrimEnd('/');
    }
}
