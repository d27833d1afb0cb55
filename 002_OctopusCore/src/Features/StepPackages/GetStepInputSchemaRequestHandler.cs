/*
 * Returns a step package's input schema as a JSON string. The handler looks up the schema for the
 * requested step and version in the step package store and wraps the text in the response.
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
    public class GetStepInputSchemaRequestHandler : IHandleRequest<GetStepInputSchemaRequest, GetStepInputSchemaResponse>
    {
        readonly IStepPackageStore stepPackageStore;

        public GetStepInputSchemaRequestHandler(IStepPackageStore stepPackageStore)
        {
            this.stepPackageStore = stepPackageStore;
        }

        public async Task<GetStepInputSchemaResponse> Handle(GetStepInputSchemaRequest request, CancellationToken cancellationToken)
        {
            var response = await stepPackageStore.TryGetInputSchema(request.StepId, request.Version, cancellationToken);

            // Anything other than a success carrying a string, null included, ends in a not-found
            // error that names only the step id, not the version.
            if (response is not ISuccessResult<string> s)
            {
                throw new EntityNotFoundException("The resource '" + request.StepId + "' was not found.");
            }

            return new GetStepInputSchemaResponse(s.Value, "application/json");
        }
    }
}
