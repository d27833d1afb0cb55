/*
 * Answers a request for a step's UI map by asking the step package store for the stream that
 * matches the step id and version, then returns that stream tagged as JavaScript; any failed
 * lookup becomes a not-found error.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.StepPackages;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.StepPackages;

namespace Octopus.Core.Features.StepPackages
{
    public class GetStepUIMapDefinitionRequestHandler : IHandleRequest<GetStepUIMapDefinitionRequest, GetStepUIMapDefinitionResponse>
    {
        readonly IStepPackageStore stepPackageStore;

        public GetStepUIMapDefinitionRequestHandler(IStepPackageStore stepPackageStore)
        {
            this.stepPackageStore = stepPackageStore;
        }

        public async Task<GetStepUIMapDefinitionResponse> Handle(GetStepUIMapDefinitionRequest request, CancellationToken cancellationToken)
        {
            // The pattern fails for every result that is not a success, including null, so any
            // unsuccessful lookup throws instead of returning an empty response.
            if (await stepPackageStore.TryGetStepUIMap(request.StepId, request.Version, cancellationToken) is not Octopus.Data.ISuccessResult<Stream> result)
                throw new EntityNotFoundException($"The resource '{request.StepId}' was not found.");

            return new GetStepUIMapDefinitionResponse(result.Value, "application/javascript");
        }
    }
}
