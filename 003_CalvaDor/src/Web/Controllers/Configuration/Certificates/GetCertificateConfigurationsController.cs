/*
 * Lists certificate configurations, with the request bound from the query string, and returns the
 * Resources collection from the mediator's response.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Configuration.Certificates.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Configuration.Certificates;

namespace CalvaDor.Web.Controllers.Configuration.Certificates;

public class GetCertificateConfigurationsController : SystemScopedApiController
{
    readonly IMediator mediator;

    public GetCertificateConfigurationsController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpGet("configuration/certificates")]
    public async Task<ResourceCollection<CertificateConfigurationResource>> GetCertificateConfigurations([FromQuery] GetCertificateConfigurationsRequest request, CancellationToken cancellationToken)
    {
        var response = await mediator.Request(request, cancellationToken);

        // Resources is returned as it is, so its contents are whatever the handler built.
        return response.Resources;
    }
}
