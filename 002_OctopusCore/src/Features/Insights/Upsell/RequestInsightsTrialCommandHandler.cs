/*
 * Handles a request for an Insights trial. It passes a fixed link and the Insights license feature
 * id to the trial requester, then returns an empty response once that call completes.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.FeatureTrial;
using Octopus.Core.Features.Insights.License;
using Octopus.Core.Features.Insights.Upsell.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Insights.Upsell;

internal class RequestInsightsTrialCommandHandler : IHandleCommand<RequestInsightsTrialCommand, RequestInsightsTrialResponse>
{
    private readonly ITrialRequester trialRequester;

    public RequestInsightsTrialCommandHandler(ITrialRequester trialRequester)
    {
        this.trialRequester = trialRequester;
    }

    public async Task<RequestInsightsTrialResponse> Handle(RequestInsightsTrialCommand command, CancellationToken cancellationToken)
    {
        // The id's Value is sent rather than the id object, and the cancellation token is passed
        // through.
        await trialRequester.RequestTrial("https://links.example/RequestInsightsEnterpriseTrial", InsightsLicenseFeature.LicenseFeatureId.Value, cancellationToken);

        return new RequestInsightsTrialResponse();
    }
}
