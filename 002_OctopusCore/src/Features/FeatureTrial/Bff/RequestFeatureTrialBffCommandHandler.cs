/*
 * Handles the trial command by passing its feature type to the injected ITrialRequester's V2 path.
 * It returns an empty response once that call finishes.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.FeatureTrial.Bff.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.FeatureTrial.Bff;

class RequestFeatureTrialBffCommandHandler :
    IHandleCommand<RequestFeatureTrialBffCommand, RequestFeatureTrialBffResponse>
{
    readonly ITrialRequester trialRequester;

    public RequestFeatureTrialBffCommandHandler(ITrialRequester trialRequester)
    {
        this.trialRequester = trialRequester;
    }

    public async Task<RequestFeatureTrialBffResponse> Handle(RequestFeatureTrialBffCommand bffCommand, CancellationToken cancellationToken)
    {
        // Exceptions from the requester propagate, so the empty response is reached only when the
        // request completed.
        await trialRequester.RequestTrialV2(bffCommand.TypeOfFeature, cancellationToken);
        return new RequestFeatureTrialBffResponse();
    }
}
