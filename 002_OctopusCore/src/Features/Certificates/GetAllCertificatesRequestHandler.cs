/*
 * Returns certificates as resources, optionally limited to the Ids in the request, sorted by
 * resource name. The query is filtered in the store, each result is mapped through the resource
 * creator, and ordering happens in memory after mapping.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Certificates.Mapping;
using Octopus.Core.Features.Certificates.MessageContracts;
using Octopus.Core.Model;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Certificates;

public class GetAllCertificatesRequestHandler : IHandleRequest<GetAllCertificatesRequest, GetAllCertificatesResponse>
{
    readonly IReadOnlyDocumentStore<Certificate, string> certificateDocumentStore;
    readonly ICreateCertificateResourceFromCertificate certificateResourceCreator;

    public GetAllCertificatesRequestHandler(IReadOnlyDocumentStore<Certificate, string> certificateDocumentStore, ICreateCertificateResourceFromCertificate certificateResourceCreator)
    {
        this.certificateDocumentStore = certificateDocumentStore;
        this.certificateResourceCreator = certificateResourceCreator;
    }

    public async Task<GetAllCertificatesResponse> Handle(GetAllCertificatesRequest request, CancellationToken cancellationToken)
    {
        var queryable = certificateDocumentStore.Query();
        // The Ids are copied to an array for the filter; when request.Ids is null, null is what
        // FilterByIds receives.
        var certificates = await queryable.FilterByIds(request.Ids?.ToArray()).ToListAsync(cancellationToken);
        // Sorting is done on the mapped resources, so the order follows the resource Name and not
        // any order the store returns.
        var certificateResources = certificates.Select(c => certificateResourceCreator.Create(c))
                                  .OrderBy(a => a.Name).ToArray();

        return new GetAllCertificatesResponse(certificateResources);
    }
}
