/*
 * Reads one certificate configuration by id through the mediator and returns the
 * CertificateConfiguration property of the response.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.Configuration.Certificates;

namespace CalvaDor.Web.Controllers.Configuration.Certificates;

public class GetCertificateConfigurationByIdController : SystemScopedApiController
{
    readonly IMediator mediator;

    public GetCertificateConfigurationByIdController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpGet("configuration/certificates/{id}")]
    public async Task<CertificateConfigurationResource> GetCertificateConfigurationById(GetCertificateConfigurationByIdRequest request, CancellationToken cancellationToken)
    {
        var response = await mediator.Request(request, cancellationToken);
        // Only the CertificateConfiguration property is returned, so the rest of the response
        // object, if any, never reaches the client.
        return response.CertificateConfiguration;
    }
}
