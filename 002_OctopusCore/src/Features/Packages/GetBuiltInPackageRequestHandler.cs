/*
 * Returns the resource for one built-in feed package. The request id is parsed into a package id
 * and version, and the package is fetched from the repository index. Its build information is
 * loaded, the built-in feed is read for its id, and all of this goes to the resource creator along
 * with the request's flags for including notes and work items. A malformed id gives
 * DomainException; an unindexed package gives EntityNotFoundException.
 */
using Octopus.Core.BuiltInFeed;
using Octopus.Core.BuildInformation;
using Octopus.Core.Features.Packages.Mapping;
using Octopus.Core.Features.Packages.MessageContracts;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Packages;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Packages
{
    internal class GetBuiltInPackageRequestHandler : IHandleRequest<GetBuiltInPackageRequest, GetBuiltInPackageResponse>
    {
        readonly IBuiltInPackageRepository builtInPackageRepository;
        readonly ICreatePackageResourceFromPackage packageResourceCreator;
        readonly PackageBuildInformationLoader buildInformationLoader;

        public GetBuiltInPackageRequestHandler(IBuiltInPackageRepository builtInPackageRepository, ICreatePackageResourceFromPackage packageResourceCreator, PackageBuildInformationLoader buildInformationLoader)
        {
            this.builtInPackageRepository = builtInPackageRepository;
            this.packageResourceCreator = packageResourceCreator;
            this.buildInformationLoader = buildInformationLoader;
        }

        public async Task<GetBuiltInPackageResponse> Handle(GetBuiltInPackageRequest request, CancellationToken cancellationToken)
        {
            var packageIdAndVersion = PackageResourceHelper.ParseResourceVersion(request.Id.Value);
            if (packageIdAndVersion == null)
                throw new DomainException("The provided package id was not valid.");

            var package = await builtInPackageRepository.GetIndexedPackageAsync(packageIdAndVersion.Value.PackageId, packageIdAndVersion.Value.Version, cancellationToken);
            if (package == null)
                throw new EntityNotFoundException($"The specified package with ID '{request.Id}' was not found.");

            // Build information is looked up for the found package before mapping, so the resource
            // creator receives it ready-made.
            var buildInformation = await buildInformationLoader.GetBuildInformation(package, cancellationToken);

            // The feed id is read from the repository on each call rather than stored, and it is
            // used to tag the resource as coming from the built-in feed.
            var packageFeed = await builtInPackageRepository.GetFeed(cancellationToken);
            return new GetBuiltInPackageResponse(await packageResourceCreator.CreateBuiltIn(package, request.SpaceId, packageFeed.Id, request.IncludeNotes, buildInformation, request.IncludeWorkItems, cancellationToken));
        }
    }
}
