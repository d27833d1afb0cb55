/*
 * Describes the newest version of a step package. The handler asks the registry which identifier
 * is latest for the step id, loads that one package, and copies its metadata, execution settings,
 * links and target discovery connection types into the response. Two lookups can fail, and each
 * ends in the same not-found error.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.StepPackages.MessageContracts;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.StepPackages;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.StepPackages;

namespace Octopus.Core.Features.StepPackages
{
    public class GetStepLatestVersionRequestHandler : IHandleRequest<GetStepLatestVersionRequest, GetStepLatestVersionResponse>
    {
        readonly IStepPackageRegistry registry;

        public GetStepLatestVersionRequestHandler(IStepPackageRegistry registry)
        {
            this.registry = registry;
        }

        public async Task<GetStepLatestVersionResponse> Handle(GetStepLatestVersionRequest request, CancellationToken cancellationToken)
        {
            var stepPackageIdentifier = registry.GetLatest(request.StepId);

            // A null identifier stops here, before any package load is attempted.
            if (stepPackageIdentifier == null)
            {
                throw new EntityNotFoundException($"Version for step '{request.StepId}' was not found.");
            }

            // Exactly one identifier goes in, and Single throws unless exactly one
            // identifier-package pair comes back; the package half of that pair may still be null.
            var (_, stepPackage) = (await registry.GetStepPackages(new[] { stepPackageIdentifier }, cancellationToken)).Single();

            if (stepPackage == null)
            {
                throw new EntityNotFoundException($"Version for step '{request.StepId}' was not found.");
            }

            return new GetStepLatestVersionResponse(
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
