/*
 * Streams one built-in feed package file back to the caller. The request id is parsed into a
 * package id and version, the index entry is checked, and then the raw file is opened. A bad id
 * gives DomainException. A missing index entry and a missing file give separate
 * EntityNotFoundException messages, so an indexed package whose file is gone can be told apart
 * from one that was never indexed.
 */
using Octopus.Core.BuiltInFeed;
using Octopus.Core.Features.Packages.MessageContracts;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.NuGet;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Packages
{
    public class DownloadBuiltInPackageRequestHandler : IHandleRequest<DownloadBuiltInPackageRequest, DownloadBuiltInPackageResponse>
    {
        readonly IBuiltInPackageRepository builtInPackageRepository;

        public DownloadBuiltInPackageRequestHandler(IBuiltInPackageRepository builtInPackageRepository)
        {
            this.builtInPackageRepository = builtInPackageRepository;
        }

        public async Task<DownloadBuiltInPackageResponse> Handle(DownloadBuiltInPackageRequest request, CancellationToken cancellationToken)
        {
            await Task.CompletedTask;

            var packageIdAndVersion = PackageResourceHelper.ParseResourceVersion(request.Id.Value);
            if (packageIdAndVersion == null)
                throw new DomainException("Invalid package specified.");

            // The index lookup comes first so that the file name, extension and size can be taken
            // from the indexed metadata.
            var package = await builtInPackageRepository.GetIndexedPackageAsync(packageIdAndVersion.Value.PackageId, packageIdAndVersion.Value.Version, cancellationToken);
            if (package == null)
                throw new EntityNotFoundException(
                    $"The package '{packageIdAndVersion.Value.PackageId}.{packageIdAndVersion.Value.Version}' was not found in the index of the built-in package repository."
                );

            // The stream is handed to the response undisposed, so whoever consumes the response is
            // responsible for closing it.
            var packageStream = await builtInPackageRepository.GetPackageRaw(packageIdAndVersion.Value.PackageId, packageIdAndVersion.Value.Version, cancellationToken);
            if (packageStream == null)
                throw new EntityNotFoundException(
                    $"The package '{packageIdAndVersion.Value.PackageId}.{packageIdAndVersion.Value.Version}' was not found on disk, although metadata was found in the built-in package repository index. This could mean that the file was manually deleted from disk after being indexed."
                );

            // The download name is id, dot, version and extension. For example, Acme.Web, 1.2.0
            // and ".zip" give "Acme.Web.1.2.0.zip".
            return new DownloadBuiltInPackageResponse(
                packageStream,
                $"{package.PackageId}.{package.Version}{package.FileExtension}",
                package.GetSize()
            );
        }
    }
}
