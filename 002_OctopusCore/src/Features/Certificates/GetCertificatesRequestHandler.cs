/*
 * Returns one page of a space's certificates, filtered by archive state, partial name and an
 * optional comma-separated Id list. With no tenant and no first-result Id, the store pages the
 * query and returns a total count. Otherwise the whole filtered query is streamed, tenant tag
 * rules are applied in memory, and the requested certificate is put at the head. Skip and take are
 * applied after that, and the total is reported as -1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Certificates.Mapping;
using Octopus.Core.Features.Certificates.MessageContracts;
using Octopus.Core.Features.Tags;
using Octopus.Core.Infrastructure;
using Octopus.Core.Model;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Extensions;
using CalvaDor.MessageContracts.Features.TagSets;

namespace Octopus.Core.Features.Certificates;

class GetCertificatesRequestHandler : IHandleRequest<GetCertificatesRequest, GetCertificatesResponse>
{
    /// <summary>
    /// Page size used when the request gives no take.
    /// </summary>
    const int PaginationDefaultTake = 15;
    readonly IReadOnlyDocumentStore<Certificate, string> certificateDocumentStore;
    readonly IReadOnlyDocumentStore<Model.Tenants.Tenant, string> tenantDocumentStore;
    readonly ICreateCertificateResourceFromCertificate certificateResourceCreator;
    readonly TagTesterFactory tagTesterFactory;

    public GetCertificatesRequestHandler(
        IReadOnlyDocumentStore<Certificate, string> certificateDocumentStore,
        IReadOnlyDocumentStore<Model.Tenants.Tenant, string> tenantDocumentStore,
        ICreateCertificateResourceFromCertificate certificateResourceCreator,
        TagTesterFactory tagTesterFactory)
    {
        this.certificateDocumentStore = certificateDocumentStore;
        this.tenantDocumentStore = tenantDocumentStore;
        this.certificateResourceCreator = certificateResourceCreator;
        this.tagTesterFactory = tagTesterFactory;
    }

    public async Task<GetCertificatesResponse> Handle(GetCertificatesRequest request, CancellationToken cancellationToken)
    {
        // Search takes precedence over PartialName when both are set.
        var partialName = request.Search ?? request.PartialName;
        var firstResultId = request.FirstResult;
        var tenantId = request.Tenant;
        var certificateIds = request.Ids;
        var queryable = certificateDocumentStore.Query();

        // We want to display all archive certificates before all non-archived certificates
        if (request.Archived)
        {
            // Archived requests get only archived certificates, most recently archived first.
            queryable = queryable.Where(c => c.Archived != null).OrderByDescending(c => c.Archived);
        }
        else
        {
            queryable = queryable.Where(c => c.Archived == null);

            // "recent" in any letter case sorts newest-created first; any other value, or none,
            // sorts by NotAfter so the soonest to expire comes first.
            queryable = request.OrderBy != null && request.OrderBy.Equals("recent", StringComparison.OrdinalIgnoreCase)
                ? queryable.OrderByDescending(x => x.Created)
                : queryable.OrderBy(x => x.NotAfter);
        }

        queryable = queryable.FilterByPartialMatch(partialName);

        if (certificateIds != null)
            queryable = queryable.FilterByIds(certificateIds.SplitCsv());

        var certificateRoutes = Octopus.Core.Routes.Route.Api.ForSpace(request.SpaceId).Certificates;
        var (skip, take) = request.GetPaginationValues(defaultSkip: 0, defaultTake: PaginationDefaultTake);

        // There are no complicated tenant filters, so we can avoid a lot of filtering complexity to improve the performance
        if (tenantId == null && string.IsNullOrWhiteSpace(firstResultId))
        {
            // Item1 holds the certificates on the page and Item2 the total matching count used for
            // pagination.
            var paginatedCertificateResources = await queryable
                .ToListWithCountAsync(skip, take, cancellationToken);

            var certificatesOnPage = paginatedCertificateResources.Item1;
            var certificateResources = certificatesOnPage.Select(c => certificateResourceCreator.Create(c));

            return new GetCertificatesResponse(
                certificateResources.ToPaginatedCollection(
                    certificateRoutes.Index,
                    skip,
                    take,
                    paginatedCertificateResources.Item2,
                    request));
        }

        // From here the query is enumerated in full and filtered in memory, so the cost grows with
        // the number of matching certificates rather than the page size.
        var certificates = queryable.AsAsyncEnumerable(cancellationToken);
        certificates = await FilterForTenant(certificates, tenantId, cancellationToken);

        if (!string.IsNullOrWhiteSpace(firstResultId))
        {
            certificates = await InsertFirstResult(certificates, firstResultId, cancellationToken);
        }

        // Paging comes after the first result is inserted. With skip 0 and take 15, the page holds
        // the pinned certificate plus the first 14 others, and every later page is shifted by one.
        certificates = certificates
            .Skip(skip)
            .Take(take);

        var matchingCertificateResources = await certificates.ToListAsync(cancellationToken);
        var matchingResources = matchingCertificateResources.Select(c => certificateResourceCreator.Create(c));

        return new GetCertificatesResponse(
            matchingResources.ToPaginatedCollection(
                certificateRoutes.Index,
                skip,
                take,
                totalItems: -1,
                objectToInspectForAdditionalParameters: null));
    }

    /// <summary>
    /// A null tenant returns the sequence unchanged; otherwise the tenant is loaded and each
    /// certificate is tested against its tag rules.
    /// </summary>
    async Task<IAsyncEnumerable<Certificate>> FilterForTenant(IAsyncEnumerable<Certificate> certificates, string? tenantId, CancellationToken cancellationToken)
    {
        if (tenantId == null)
        {
            return certificates;
        }

        var tenant = await tenantDocumentStore.GetAsync(tenantId, cancellationToken);

        var tagTester =
            await tagTesterFactory.TenantTagTesterForAsync(cancellationToken, TenantMapper.Map(tenant));

        // A certificate is kept when the tester accepts its tenant Ids together with its tenant
        // tags, converted to canonical Ids or names.
        return certificates.Where(cert =>
            tagTester.AreRulesSatisfied(cert.TenantIds, cert.TenantTags.Select(t => t.ToTagCanonicalIdOrName()).ToReferenceCollection(), true));
    }

    /// <summary>
    /// The certificate is loaded directly by Id, so it is put first even if it would fail the
    /// archive, name, Id or tenant filters. Any copy in the stream is removed by a case-insensitive
    /// Id match, so it appears once. An unknown Id leaves the sequence unchanged.
    /// </summary>
    async Task<IAsyncEnumerable<Certificate>> InsertFirstResult(IAsyncEnumerable<Certificate> certificates, string firstResultId, CancellationToken cancellationToken)
    {
        var certificate = await certificateDocumentStore.GetOrNullAsync(firstResultId, cancellationToken);
        if (certificate == null)
            return certificates;

        certificates = certificates.Where(cert => !cert.Id.Equals(firstResultId, StringComparison.OrdinalIgnoreCase));

        return new[] { certificate }.ToAsyncEnumerable().Concat(certificates);
    }
}
