/*
 * Returns metadata for a single package in the built-in repository index. The package is addressed
 * by one ID that ParseResourceVersion splits into package ID and version. An ID that cannot be
 * parsed and a package that is not indexed both produce the same not-found response. Release notes
 * are included only when the includeNotes query converts to true.
 */
using Nancy;
using Octopus.Core.BuiltInFeed;
using Octopus.Core.Resources;
using Octopus.Core.Resources.Settings;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Actions.PackageRepository
{
    public class PackageRepositoryGetAction : CustomActionWithIdResponder<PackageRepositoryGetAction>
    {
        readonly IBuiltInPackageRepository builtInPackageRepository;
        readonly PackageHelper packageHelper;

        public PackageRepositoryGetAction(IBuiltInPackageRepository builtInPackageRepository, PackageHelper packageHelper)
        {
            this.builtInPackageRepository = builtInPackageRepository;
            this.packageHelper = packageHelper;
        }

        protected override Permission ActionLevelPermission => Permission.None;

        protected override IResponseProvider ExecuteRegistered(string id)
        {
            var includeNotes = (bool)ConvertArg<bool>(Request.Query.includeNotes);

            // Decoding has to happen before parsing, because the combined ID carries both the
            // package ID and the version.
            id = this.CorrectNancyDoubleDecoding(id);

            if (!PackageHelper.ParseResourceVersion(id, out var packageId, out var version))
            {
                return notFoundRegistration.Response();
            }

            // This lookup consults only the index, so it succeeds even when the package file
            // itself is absent from disk.
            var package = builtInPackageRepository.GetIndexedPackage(packageId, version);
            if (package == null)
            {
                return notFoundRegistration.Response();
            }

            var feed = builtInPackageRepository.GetFeed();
            return packageRegistration.ReturnOctopusJson(this, packageHelper.ToBuiltInPackageResource(package, feed.Id, includeNotes));
        }

        static readonly OctopusJsonRegistration<PackageFromBuiltInFeedResource> packageRegistration = RegisterReturnedResponse<PackageFromBuiltInFeedResource>(HttpStatusCode.OK);
        static readonly NotFoundRegistration notFoundRegistration = RegisterNotFound();
    }
}
