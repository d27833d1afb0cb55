/*
 * Produces an Octodiff signature of a package already held in the built-in repository, so that a
 * client can upload only a delta against it. The package ID is read and validated first. The
 * method then takes the first entry that GetVersions returns (skip 0, take 1, pre-releases
 * allowed) and opens that version's raw stream. It builds the signature into memory and returns it
 * as JSON together with the base version string. If no version exists, or the version has no
 * stored file, the same not-found response tells the client to upload the package in full.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Nancy;
using Octodiff.Core;
using Octopus.Core.BuiltInFeed;
using Octopus.Core.Packages;
using Octopus.Core.Resources;
using Octopus.Core.Resources.Settings;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Actions.PackageRepository
{
    public class PackageRepositoryDeltaSignatureAction : CustomActionResponder<PackageRepositoryDeltaSignatureAction>
    {
        readonly IBuiltInPackageRepository builtInPackageRepository;

        public PackageRepositoryDeltaSignatureAction(IBuiltInPackageRepository builtInPackageRepository)
        {
            this.builtInPackageRepository = builtInPackageRepository;
        }

        /// <summary>
        /// No action-level permission is demanded before ExecuteRegistered runs.
        /// </summary>
        protected override Permission ActionLevelPermission => Permission.None;

        protected override IResponseProvider ExecuteRegistered()
        {
            var packageId = packageIdParameter.GetValue(this);

            if (string.IsNullOrWhiteSpace(packageId))
            {
                return packageIdParameter.BadRequestRegistration().Response();
            }

            // The double-decoding correction is applied only after the emptiness check, so a blank
            // ID never reaches the repository.
            packageId = this.CorrectNancyDoubleDecoding(packageId);

            var latest = builtInPackageRepository.GetVersions(packageId, CancellationToken.None, new PackageVersionSearchOptions { AllowPreReleases = true }, 0, 1, false).FirstOrDefault();

            if (latest == null)
            {
                return noExistingPackageWithId.Response();
            }

            // A version can be found while its file is missing, so this null check is separate
            // from the lookup check above.
            var packageStream = builtInPackageRepository.GetPackageRaw(latest);

            if (packageStream == null)
            {
                return noExistingPackageWithId.Response();
            }

            // Disposing here closes the package stream even if building the signature throws.
            using (packageStream)
            {
                using (var memoryStream = new MemoryStream())
                {
                    // The whole signature is buffered in memory because ToArray needs the complete
                    // byte array for the JSON body.
                    new SignatureBuilder().Build(packageStream, new SignatureWriter(memoryStream));
                    var resource = new PackageSignatureResource()
                    {
                        BaseVersion = latest.Version.OriginalString,
                        Signature = memoryStream.ToArray()
                    };

                    return resultRegistration.ReturnOctopusJson(this, resource);
                }
            }
        }

        static readonly ParameterProperty<string> packageIdParameter = RegisterParameter<string>("packageId", "Package ID of the package to be uploaded", true);

        static readonly ParameterProperty<string> versionParameter = RegisterParameter<string>("version", "The version of the package to be uploaded", true);

        static readonly NotFoundRegistration noExistingPackageWithId = RegisterNotFound("No package currently exists with this ID, so no signature file could be generated. The new package should be uploaded in full.");
        static readonly OctopusJsonRegistration<PackageSignatureResource> resultRegistration = RegisterReturnedResponse<PackageSignatureResource>(HttpStatusCode.OK);
    }
}
