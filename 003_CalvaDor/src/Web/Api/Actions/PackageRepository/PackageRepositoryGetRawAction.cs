/*
 * Streams the stored bytes of one package from the built-in repository as a file download. Three
 * checks run in order: the combined ID must parse into package ID and version, the package must be
 * in the index, and its file must open. Each failure has its own bad-request response. The stream
 * is opened before the response is built, then copied and disposed only when the body is written,
 * which happens after this method has returned.
 */
using Nancy;
using Octopus.Core.BuiltInFeed;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Actions.PackageRepository
{
    public class PackageRepositoryGetRawAction : CustomActionWithIdResponder<PackageRepositoryGetRawAction>
    {
        readonly IBuiltInPackageRepository builtInPackageRepository;

        public PackageRepositoryGetRawAction(IBuiltInPackageRepository builtInPackageRepository)
        {
            this.builtInPackageRepository = builtInPackageRepository;
        }

        protected override Permission ActionLevelPermission => Permission.None;

        protected override IResponseProvider ExecuteRegistered(string id)
        {
            id = this.CorrectNancyDoubleDecoding(id);

            // The parse failure is answered before any repository lookup.
            if (!PackageHelper.ParseResourceVersion(id, out var packageId, out var version))
            {
                return invalidPackageRegistration.Response();
            }

            var package = builtInPackageRepository.GetIndexedPackage(packageId, version);
            if (package == null)
            {
                // The message embeds the requested ID and version, for example "The package
                // MyApp.1.0.0 was not found".
                return packageMissingFromRepository.Response($"The package {packageId}.{version} was not found in the index of the built-in package repository.");
            }

            // An index entry does not guarantee the file exists, so the raw stream is fetched and
            // null-checked separately.
            var packageStream = builtInPackageRepository.GetPackageRaw(packageId, version);
            if (packageStream == null)
            {
                return packageMissingFromDisk.Response($"The package {packageId}.{version} was not found on disk, although metadata was found in the built-in package repository index. This could mean that the file was manually deleted from disk after being indexed.");
            }

            // The stream is not wrapped in a using block because it has to outlive this method;
            // the body delegate takes ownership of it.
            var response = new Response
            {
                ContentType = "application/octet-stream",
                // We need the action to return a stream that gets copied
                // directly to the response stream.
                Contents = stream =>
                {
                    packageStream.CopyTo(stream);
                    // Disposal happens inside the delegate because the delegate runs after
                    // ExecuteRegistered has returned.
                    packageStream.Dispose();
                }
            };

            // The download name comes from the indexed metadata rather than the request, for
            // example "MyApp.1.0.0" followed by the stored extension.
            return fileRegistration.Response(response.RequestFileToBeSavedAs($"{package.PackageId}.{package.Version}{package.FileExtension}"));
        }

        static readonly FileRegistration fileRegistration = RegisterFileResponse("application/octet-stream");
        /// <summary>
        /// All three failure cases, including the two not-found cases, are registered as bad
        /// requests, each with its own message.
        /// </summary>
        static readonly BadRequestRegistration invalidPackageRegistration = RegisterBadRequest("Invalid package specified.");
        static readonly BadRequestRegistration packageMissingFromRepository = RegisterBadRequest("Package was not found in the index of the built-in package repository.");
        static readonly BadRequestRegistration packageMissingFromDisk = RegisterBadRequest("Package was not found on disk, although metadata was found in the built-in package repository index. This could mean that the file was manually deleted from disk after being indexed.");
    }
}
