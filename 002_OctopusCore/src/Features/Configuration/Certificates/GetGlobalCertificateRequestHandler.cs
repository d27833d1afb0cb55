/*
 * Returns the single global certificate configuration. It is always loaded under the fixed
 * CertificateConfiguration.GlobalId key, so the request carries no parameters. The document is
 * mapped with the same extension and logger as the by-id handler.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Certificates;
using Octopus.Core.Features.Certificates.Mapping;
using Octopus.Core.Features.Configuration.Certificates.MessageContracts;
using Octopus.Core.Model.Configuration;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using Serilog;

namespace Octopus.Core.Features.Configuration.Certificates;

public class GetGlobalCertificateRequestHandler : IHandleRequest<GetGlobalCertificateRequest, GetGlobalCertificateResponse>
{
    readonly IReadOnlyDocumentStore<CertificateConfiguration, string> certificateConfigurationStore;
    readonly ILogger logger;

    public GetGlobalCertificateRequestHandler(IReadOnlyDocumentStore<CertificateConfiguration, string> certificateConfigurationStore, ILogger logger)
    {
        this.certificateConfigurationStore = certificateConfigurationStore;
        this.logger = logger;
    }

    public async Task<GetGlobalCertificateResponse> Handle(GetGlobalCertificateRequest request, CancellationToken cancellationToken)
    {
        // Nothing is taken from the request, so every call reads the same document.
        var certificate = await certificateConfigurationStore.GetAsync(CertificateConfiguration.GlobalId, cancellationToken);
        return new GetGlobalCertificateResponse(certificate.ToCertificateConfigurationResource(logger));
    }
}
