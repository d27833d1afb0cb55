/*
 * A front-end license check for Insights reports. It forwards the request to the mediator and
 * returns the response, and it is hidden from the generated API description.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Insights.License.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.Insights.Bff;

/// <summary>
/// IgnoreApi keeps this controller out of API explorer output, such as Swagger.
/// </summary>
[ApiExplorerSettings(IgnoreApi = true)]
public class GetInsightsLicenseCheckController : SystemScopedBffController
{
    readonly IMediator mediator;

    public GetInsightsLicenseCheckController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// The unversioned path and the /v1 path run the same action and return the same response.
    /// </summary>
    [HttpGet("insights/reports/license-check")]
    [HttpGet("insights/reports/license-check/v1")]
    public async Task<GetInsightsLicenseCheckResponse> GetInsightsLicenseCheck(GetInsightsLicenseCheckRequest request, CancellationToken cancellationToken)
        => await mediator.Request<GetInsightsLicenseCheckRequest, GetInsightsLicenseCheckResponse>(request, cancellationToken);
}
