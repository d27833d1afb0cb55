/*
 * Finds one certificate by either its Id or its thumbprint and returns it mapped to a resource.
 * The Id lookup runs first, then a query on Thumbprint, and when both miss an
 * EntityNotFoundException names the value that was searched.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Certificates.Mapping;
using Octopus.Core.Features.Certificates.MessageContracts;
using Octopus.Core.Model;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Certificates;

public class GetCertificateByIdRequestHandler : IHandleRequest<GetCertificateByIdRequest, GetCertificateByIdResponse>
{
    readonly IReadOnlyDocumentStore<Certificate, string> certificateStore;
    readonly ICreateCertificateResourceFromCertificate certificateResourceCreator;

    public GetCertificateByIdRequestHandler(IReadOnlyDocumentStore<Certificate, string> certificateStore, ICreateCertificateResourceFromCertificate certificateResourceCreator)
    {
        this.certificateStore = certificateStore;
        this.certificateResourceCreator = certificateResourceCreator;
    }

    public async Task<GetCertificateByIdResponse> Handle(GetCertificateByIdRequest request, CancellationToken cancellationToken)
    {
        var idOrThumbprint = request.Id;
        // The Id wins when a value is both one certificate's Id and another's thumbprint. For a
        // thumbprint, the Id lookup misses, and the first certificate whose Thumbprint equals the
        // value exactly is used.
        var certificate = await certificateStore.GetOrNullAsync(idOrThumbprint, cancellationToken) ??
                          await certificateStore.Query().Where(c => c.Thumbprint == idOrThumbprint).FirstOrDefaultAsync(cancellationToken) ??
                          throw new EntityNotFoundException($"Certificate with ID or thumbprint '{idOrThumbprint}' was not found.");

        return new GetCertificateByIdResponse(certificateResourceCreator.Create(certificate));
    }
}
