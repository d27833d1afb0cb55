/*
 * Handles a request for one certificate configuration by id: it loads the document from the
 * read-only store and returns it mapped to a resource inside the response.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Certificates;
using Octopus.Core.Features.Certificates.Mapping;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Configuration.Certificates;
using Serilog;

namespace Octopus.Core.Features.Configuration.Certificates;

public class GetCertificateConfigurationByIdRequestHandler : IHandleRequest<GetCertificateConfigurationByIdRequest, GetCertificateConfigurationByIdResponse>
{
    readonly IReadOnlyDocumentStore<Model.Configuration.CertificateConfiguration, string> certificateConfigurations;
    readonly ILogger logger;

    public GetCertificateConfigurationByIdRequestHandler(IReadOnlyDocumentStore<Model.Configuration.CertificateConfiguration, string> certificateConfigurations, ILogger logger)
    {
        this.certificateConfigurations = certificateConfigurations;
        this.logger = logger;
    }

    /// <summary>
    /// The typed request id is unwrapped to the string key the store uses. The logger goes to the
    /// mapping extension together with the loaded document.
    /// </summary>
    public async Task<GetCertificateConfigurationByIdResponse> Handle(GetCertificateConfigurationByIdRequest request, CancellationToken cancellationToken)
    {
        var certificateConfiguration = await certificateConfigurations.GetAsync(request.Id.Value, cancellationToken);

        return new GetCertificateConfigurationByIdResponse(certificateConfiguration.ToCertificateConfigurationResource(logger));
    }
}
