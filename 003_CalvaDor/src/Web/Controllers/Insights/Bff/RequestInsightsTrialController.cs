/*
 * Requests an Insights trial through the mediator and returns its response. It is excluded from
 * the API description and is reachable at both an unversioned path and a /v1 path.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Insights.Upsell.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.Insights.Bff;

[ApiExplorerSettings(IgnoreApi = true)]
public class RequestInsightsTrialController : SystemScopedBffController
{
    readonly IMediator mediator;

    public RequestInsightsTrialController(IMediator mediator)
    {
        this.mediator = mediator;
    }
    
    /// <summary>
    /// Both POST routes bind to this one action, so the two paths behave identically.
    /// </summary>
    [HttpPost("insights/request-insights-trial")]
    [HttpPost("insights/request-insights-trial/v1")]
    public async Task<RequestInsightsTrialResponse> RequestInsightsTrial(RequestInsightsTrialCommand command, CancellationToken cancellationToken)
        => await mediator.Do<RequestInsightsTrialCommand, RequestInsightsTrialResponse>(command, cancellationToken);
}
