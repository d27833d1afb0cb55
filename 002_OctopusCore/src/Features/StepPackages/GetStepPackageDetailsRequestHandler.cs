/*
 * Describes one step package chosen by id and exact version. The handler builds an identifier from
 * the request, loads that single package from the registry, and fills the response with its
 * metadata, execution location, target role flag, container support, links and target discovery
 * connection types.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.StepPackages.MessageContracts;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.StepPackages;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.StepPackages
{
    public class GetStepPackageDetailsRequestHandler : IHandleRequest<GetStepPackageDetailsRequest, GetStepPackageDetailsResponse>
    {
        readonly IStepPackageRegistry stepPackageRegistry;

        public GetStepPackageDetailsRequestHandler(IStepPackageRegistry stepPackageRegistry)
        {
            this.stepPackageRegistry = stepPackageRegistry;
        }

        public async Task<GetStepPackageDetailsResponse> Handle(GetStepPackageDetailsRequest request, CancellationToken cancellationToken)
        {
            // Single throws unless the registry returns exactly one pair for the one identifier
            // passed in; a null package in that pair is the not-found case handled below.
            var (_, stepPackage) = (await stepPackageRegistry.GetStepPackages(new[] { StepPackageIdentifier.Create(request.StepPackageId, request.StepPackageVersion) }, cancellationToken)).Single();

            if (stepPackage == null)
            {
                throw new EntityNotFoundException($"Step package with ID '{request.StepPackageId}' and version '{request.StepPackageVersion}' was not found.");
            }

            // The version string comes from the loaded package's identifier, not from the request.
            return new GetStepPackageDetailsResponse(
                stepPackage.Metadata.Name,
                stepPackage.Metadata.Description,
                stepPackage.Identifier.Version.ToString(),
                stepPackage.Metadata.Prerelease,
                stepPackage.Metadata.ReleaseNotesUrl,
                stepPackage.ExecutionLocation,
                stepPackage.RequiresTargetRole,
                stepPackage.Metadata.CanRunInExecutionContainer,
                stepPackage.Metadata.GetLinksForStepPackages(),
                stepPackage.GetTargetDiscoveryCloudConnectionTypes().ToArray()
            );
        }
    }
}
