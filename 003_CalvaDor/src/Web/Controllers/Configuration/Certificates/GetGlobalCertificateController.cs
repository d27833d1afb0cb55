/*
 * Returns the global certificate configuration from a fixed route with no id, by way of the
 * mediator, taking the Resource property from the response.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Configuration.Certificates.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.Configuration.Certificates;

namespace CalvaDor.Web.Controllers.Configuration.Certificates;

public class GetGlobalCertificateController : SystemScopedApiController
{
    readonly IMediator mediator;

    public GetGlobalCertificateController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// No route value selects the certificate, so the handler alone decides which configuration is
    /// returned.
    /// </summary>
    [HttpGet("certificates/certificate-global")]
    public async Task<CertificateConfigurationResource> GetGlobalCertificate(GetGlobalCertificateRequest request, CancellationToken cancellationToken)
    {
        var response = await mediator.Request(request, cancellationToken);

        return response.Resource;
    }
}
