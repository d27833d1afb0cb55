/*
 * Asks the trial requester to start a Platform Hub enterprise trial, passing a link and the
 * feature name, and returns an empty response once the request completes.
 */
using Octopus.Core.Features.FeatureTrial;
using Octopus.Core.Features.PlatformHub.Bff.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.PlatformHub.Bff
{
    public class RequestPlatformHubTrialBffCommandHandler(
        ITrialRequester trialRequester) : IHandleCommand<RequestPlatformHubTrialBffCommand, RequestPlatformHubTrialBffResponse>
    {
        /// <summary>
        /// Feature name passed as the second argument to RequestTrial.
        /// </summary>
        const string PlatformHub = "PlatformHub";

        public async Task<RequestPlatformHubTrialBffResponse> Handle(
            RequestPlatformHubTrialBffCommand command,
            CancellationToken cancellationToken)
        {
            await trialRequester.RequestTrial("https://links.example/RequestPlatformHubEnterpriseTrial", PlatformHub, cancellationToken);
            // The response carries no status, so a failure in RequestTrial can only reach the
            // caller as an exception.
            return new RequestPlatformHubTrialBffResponse();
        }
    }
}
