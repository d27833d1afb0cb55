/*
 * Serves a step package logo as an SVG stream. The handler asks the step package store for the
 * logo of the requested step and version and passes the stream on in the response.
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
    public class GetLogoRequestHandler : IHandleRequest<GetLogoRequest, GetLogoResponse>
    {
        readonly IStepPackageStore stepPackageStore;

        public GetLogoRequestHandler(IStepPackageStore stepPackageStore)
        {
            this.stepPackageStore = stepPackageStore;
        }

        public async Task<GetLogoResponse> Handle(GetLogoRequest request, CancellationToken cancellationToken)
        {
            var logo = await stepPackageStore.TryGetLogo(request.StepId, request.Version, cancellationToken);

            // Any result that is not a success carrying a stream, null included, becomes a
            // not-found error naming the step id.
            if (logo is not ISuccessResult<System.IO.Stream> s)
            {
                throw new EntityNotFoundException("The resource '" + request.StepId + "' was not found.");
            }

            return new GetLogoResponse(s.Value, "image/svg+xml");
        }
    }
}
