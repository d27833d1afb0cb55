/*
 * Returns certificates as a paged JSON collection, filtered by archived state, a search term, ids,
 * tenant and an optional pinned first result. Plain requests page inside the database query and
 * report a total count with pagination links. When a tenant or a first result is given, every
 * matching row is streamed and narrowed in memory by the helper methods before paging. In that
 * case the total is reported as -1, and only self and template links are built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nancy;
using Nevermore;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Tags;
using Octopus.Core.Resources;
using Octopus.Data.Model;
using Octopus.Data.Resources;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Actions.Certificates
{

    public class CertificatesListResponder : CustomQueryResponder<CertificatesListResponder>
    {
        static readonly OctopusJsonRegistration<ResourceCollection<CertificateResource>> resultRegistration =
            RegisterReturnedResponse<ResourceCollection<CertificateResource>>(HttpStatusCode.OK);

        readonly IRelationalTransaction transaction;

        readonly RouteProvider routeProvider;

        public CertificatesListResponder(IRelationalTransaction transaction, RouteProvider routeProvider)
        {
            this.transaction = transaction;
            this.routeProvider = routeProvider;
        }

        protected override Permission ActionLevelPermission => Permission.None;

        protected override IResponseProvider ExecuteRegistered()
        {
            // Every parameter has a default, so a bare request returns unarchived certificates
            // from offset zero with the configured page size.
            var archived = QueryString("archived", false);
            var skip = QueryString("skip", 0);
            var take = QueryString("take", Options.ItemsPerPage);
            // search takes precedence, and partialName is read only when search is absent; either
            // way query may end up null.
            var query = Request.Query.search.HasValue
                ? (string)Request.Query.search.Value
                : (string)Request.Query.partialName;
            var tenantId = QueryString("tenant", "");
            var ids = QueryString("ids");
            var firstResultId = QueryString("firstResult", "");
            var orderBy = QueryString("orderBy", "");

            var finder = transaction.Query<Model.Certificate>();
            // Archived certificates come newest-archived first. Active ones come by soonest
            // NotAfter, unless orderBy is "recent" (matched ignoring case), which sorts by
            // Created, newest first.
            if (archived)
            {
                finder = finder
                    .Where("[Archived] IS NOT NULL")
                    .OrderByDescending(nameof(Model.Certificate.Archived));
            }
            else
            {
                finder = finder.Where("[Archived] IS NULL");
                finder = orderBy.Equals("recent", StringComparison.OrdinalIgnoreCase) ? 
                    finder.OrderByDescending(nameof(Model.Certificate.Created)) : 
                    finder.OrderBy(nameof(Model.Certificate.NotAfter));
            }
            if (!string.IsNullOrWhiteSpace(query))
            {
                // Name and Subject match anywhere in the text, while Thumbprint matches only at
                // either end: for the query AB12, the thumbprint patterns are AB12% and %AB12.
                finder
                    .Where("([" + nameof(Octopus.Core.Model.Certificate.Name) + "] LIKE @containsFilter) OR ([" + nameof(Octopus.Core.Model.Certificate.Subject) + "] LIKE @containsFilter) OR ([" + nameof(Octopus.Core.Model.Certificate.Thumbprint) + "] LIKE @startsWithFilter) OR ([" + nameof(Octopus.Core.Model.Certificate.Thumbprint) + "] LIKE @endsWithFilter)")
                    .LikeParameter("containsFilter", query)
                    .Parameter("startsWithFilter", query + "%")
                    .Parameter("endsWithFilter", "%" + query);
            }
            finder.FilterModelsByIds(ids);

            // The database can do the paging only when neither tenant nor firstResult is given,
            // because both of those steps work on the whole result set outside the query.
            if (string.IsNullOrWhiteSpace(tenantId) && string.IsNullOrWhiteSpace(firstResultId))
            {
                var certificates = finder.ToList(skip, take, out var totalCount);
                return resultRegistration.ReturnOctopusJson(
                    this,
                    Collection<CertificateResource>(
                        certificates,
                        take,
                        totalCount,
                        LinkCollection.Self(ResolveLink(Options.GetLinkTemplate(routeProvider), new { ids = (string)null, query })).Add("Template", Options.GetLinkTemplate(routeProvider)).Pagination(
                            (s, t) => ResolveLink(Options.GetLinkTemplate(routeProvider), null, s, t), skip, take, totalCount)
                    )
                );
            }

            var results = finder.Stream();
            results = FilterForTenant(results, tenantId);
            if (!string.IsNullOrWhiteSpace(firstResultId))
            {
                results = InsertFirstResult(results, firstResultId);
            }
            // Paging runs after the pinned certificate is put in front. With skip 0 and take 30,
            // it fills one slot beside 29 others; with skip 30, it falls outside the page.
            results = results.Skip(skip).Take(take);
            return resultRegistration.ReturnOctopusJson(
                this,
                Collection<CertificateResource>(
                    results.ToList(),
                    take,
                    -1,
                    LinkCollection.Self(ResolveLink(Options.GetLinkTemplate(routeProvider), new { ids = (string)null, query })).Add("Template", Options.GetLinkTemplate(routeProvider))
                )
            );
        }

        /// <summary>
        /// A blank tenantId returns the sequence unchanged; otherwise the tenant must exist. The
        /// filter is deferred, so TenantTagTester checks each certificate's TenantIds and
        /// TenantTags only as the stream is enumerated.
        /// </summary>
        IEnumerable<Model.Certificate> FilterForTenant(IEnumerable<Model.Certificate> certificates, string tenantId)
        {
            if (string.IsNullOrWhiteSpace(tenantId))
                return certificates;

            var tenant = transaction.LoadRequired<Core.Model.Tenants.Tenant>(tenantId);
            var tester = new TenantTagTester(tenant);
            return certificates.Where(cert => tester.AreRulesSatisfied(cert.TenantIds, cert.TenantTags, true));
        }

        IEnumerable<Model.Certificate> InsertFirstResult(IEnumerable<Model.Certificate> certificates, string firstResultId)
        {
            // This uses Load rather than LoadRequired, so an unknown id returns the list as it
            // was. The pinned certificate is loaded directly, outside the archived, search and
            // tenant filters applied to the rest.
            var first = transaction.Load<Model.Certificate>(firstResultId);
            if (first == null)
            {
                // Return the certificates
                return certificates;
            }
            // Removing the same id, ignoring case, keeps the pinned certificate from appearing
            // twice.
            certificates = certificates.Where(cert => !cert.Id.Equals(firstResultId, StringComparison.OrdinalIgnoreCase));
            return new[] { first }.Concat(certificates);
        }
    }
}
