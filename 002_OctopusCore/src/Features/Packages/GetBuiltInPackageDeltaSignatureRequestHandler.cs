/*
 * Produces an Octodiff signature for an existing package so that a client can upload only a delta
 * against it instead of the whole file. The repository is asked for the first version of the
 * package id, with pre-releases allowed. That version's file is read in full into an in-memory
 * signature, and the signature bytes are returned together with the version they were computed
 * from. If no version or no file exists, the same "upload in full" not-found message is thrown.
 */
using System.Diagnostics;
using Octodiff.Core;
using Octopus.Core.BuiltInFeed;
using Octopus.Core.Features.Packages.MessageContracts;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Packages;
using Octopus.Core.Resources;
using Octopus.Diagnostics.OpenTelemetry;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Packages
{
    public class GetBuiltInPackageDeltaSignatureRequestHandler : IHandleRequest<GetBuiltInPackageDeltaSignatureRequest, GetBuiltInPackageDeltaSignatureResponse>
    {
        /// <summary>
        /// Shared by both failure paths so that the client sees one consistent instruction to fall
        /// back to a full upload.
        /// </summary>
        const string NoExistingPackageWithIdErrorMessage = "No package currently exists with this ID, so no signature file could be generated. The new package should be uploaded in full.";
        readonly IBuiltInPackageRepository builtInPackageRepository;

        public GetBuiltInPackageDeltaSignatureRequestHandler(IBuiltInPackageRepository builtInPackageRepository)
        {
            this.builtInPackageRepository = builtInPackageRepository;
        }

        public async Task<GetBuiltInPackageDeltaSignatureResponse> Handle(GetBuiltInPackageDeltaSignatureRequest request, CancellationToken cancellationToken)
        {
#pragma warning disable CS0618
            // CS0618 is the obsolete-member warning; it is suppressed only around this GetVersions
            // call. With take: 1, only the first version in the repository's ordering is used as
            // the base.
            var versions = await builtInPackageRepository.GetVersions(request.PackageId.ToString(), cancellationToken, new PackageVersionSearchOptions {AllowPreReleases = true}, skip: 0, take: 1);
#pragma warning restore CS0618
            var package = versions.FirstOrDefault() ?? throw new EntityNotFoundException(NoExistingPackageWithIdErrorMessage);

            var packageFileStream = await builtInPackageRepository.GetPackageRaw(package, cancellationToken)  ?? throw new EntityNotFoundException(NoExistingPackageWithIdErrorMessage);
            // Disposes the package file stream once the signature is written, including when
            // signature building throws.
            await using (packageFileStream)
            {
                using (var ms = new MemoryStream())
                {
                    var signatureBuilder = new SignatureBuilder();
                    // The tracing activity covers only the signature calculation, so its duration
                    // measures that work alone.
                    using (ActivitySources.Default.StartActivity("Calculating Delta Signature", ActivityKind.Internal))
                    {
                        signatureBuilder.Build(packageFileStream, new SignatureWriter(ms));
                    }
                    var packageSigResource = new PackageSignatureResource
                    {
                        Signature = ms.ToArray(),
                        BaseVersion = package.Version.OriginalString
                    };
                    return new GetBuiltInPackageDeltaSignatureResponse(packageSigResource);
                }
            }
        }
    }
}
