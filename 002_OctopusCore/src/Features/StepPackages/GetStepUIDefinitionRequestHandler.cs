/*
 * Delivers a step package's UI definition as a JavaScript stream. It is fetched from the step
 * package store by step id and version and returned with a fixed application/javascript content
 * type.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.StepPackages;
using Octopus.Data;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.StepPackages;

namespace Octopus.Core.Features.StepPackages
{
    public class GetStepUIDefinitionRequestHandler : IHandleRequest<GetStepUIDefinitionRequest, GetStepUIDefinitionResponse>
    {
        readonly IStepPackageStore stepPackageStore;

        public GetStepUIDefinitionRequestHandler(IStepPackageStore stepPackageStore)
        {
            this.stepPackageStore = stepPackageStore;
        }

        public async Task<GetStepUIDefinitionResponse> Handle(GetStepUIDefinitionRequest request, CancellationToken cancellationToken)
        {
            var requestResult = await stepPackageStore.TryGetStepUI(request.StepId, request.Version, cancellationToken);

            // Only a success result holding a stream gets through; null or any other result raises
            // a not-found error with the step id.
            if (requestResult is not ISuccessResult<System.IO.Stream> s)
            {
                throw new EntityNotFoundException("The resource '" + request.StepId + "' was not found.");
            }

            return new GetStepUIDefinitionResponse(s.Value, "application/javascript");
        }
    }
}
