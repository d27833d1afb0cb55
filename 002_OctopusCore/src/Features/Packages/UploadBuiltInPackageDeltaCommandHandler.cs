/*
 * Rebuilds a full package from an uploaded binary delta and adds it to the built-in feed. Handle
 * rejects empty uploads and base versions that are not semantic versions. CreateDeltaPackage then
 * applies the delta to the stored base version with Octodiff and writes the result to a uniquely
 * named temporary file. The processor stores that file using the chosen overwrite mode. Finally, a
 * package resource is built against the feed's id. File-format and path-length failures are
 * rethrown as DomainException so callers see a domain error.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Octodiff.Core;
using Octodiff.Diagnostics;
using Octopus.Core.BuiltInFeed;
using Octopus.Core.Features.Packages.MessageContracts;
using Octopus.Core.Features.Packages.Mapping;
using Octopus.Core.Features.Packages.PackageProcessing;
using Octopus.Core.Infrastructure;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Packages;
using Octopus.Core.Validation;
using Octopus.Diagnostics.OpenTelemetry;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using Octopus.Shared.Util;
using Octopus.Versioning;
using PackageId = Octopus.Core.Model.Projects.PackageId;

namespace Octopus.Core.Features.Packages
{
    class UploadBuiltInPackageDeltaCommandHandler : IHandleCommand<UploadBuiltInPackageDeltaCommand, UploadBuiltInPackageDeltaResponse>
    {
        private readonly IBuiltInPackageRepository builtInPackageRepository;
        private readonly IOctopusFileSystem fileSystem;
        private readonly ICreatePackageResourceFromPackage packageResourceCreator;
        private readonly TemporaryPackageFileProvider temporaryPackageFileProvider;
        private readonly BuiltInPackageProcessor builtInPackageProcessor;
        private readonly TemporaryFileHandle.Factory temporaryFileHandleFactory;

        public UploadBuiltInPackageDeltaCommandHandler(
            IBuiltInPackageRepository builtInPackageRepository,
            IOctopusFileSystem fileSystem,
            ICreatePackageResourceFromPackage packageResourceCreator,
            TemporaryPackageFileProvider temporaryPackageFileProvider,
            BuiltInPackageProcessor builtInPackageProcessor,
            TemporaryFileHandle.Factory temporaryFileHandleFactory)
        {
            this.builtInPackageRepository = builtInPackageRepository;
            this.fileSystem = fileSystem;
            this.packageResourceCreator = packageResourceCreator;
            this.temporaryPackageFileProvider = temporaryPackageFileProvider;
            this.builtInPackageProcessor = builtInPackageProcessor;
            this.temporaryFileHandleFactory = temporaryFileHandleFactory;
        }

        public async Task<UploadBuiltInPackageDeltaResponse> Handle(UploadBuiltInPackageDeltaCommand command, CancellationToken cancellationToken)
        {
            // An empty upload is rejected before any storage lookup or delta work.
            if (command.File.Length == 0)
            {
                throw new DomainException("The uploaded package file had length equal to 0. Please upload a non-empty file.");
            }

            // Only semantic versions are accepted, because the base package is looked up by this
            // parsed version.
            var baseVersion = VersionFactory.TryCreateSemanticVersion(command.BaseVersion);
            if (baseVersion == null)
            {
                throw new DomainException("Invalid semantic version supplied");
            }

            try
            {
                using var _ = ActivitySources.Default.StartActivity("Processing upload", ActivityKind.Internal);

                // The handle is disposed when the method leaves, after the processor has finished
                // reading the rebuilt package file.
                using var temporaryDeltaPackage = await CreateDeltaPackage(command.File,
                    command.PackageId,
                    baseVersion,
                    cancellationToken);

                // The processor returns the stored package together with a flag saying whether it
                // was newly added; both go into the response.
                var (package, packageAdded) = await builtInPackageProcessor.Process(command.SpaceId,
                    GetOverwriteMode(command),
                    temporaryDeltaPackage.Path,
                    cancellationToken);

                var feed = await builtInPackageRepository.GetFeed(cancellationToken: cancellationToken);

                return new UploadBuiltInPackageDeltaResponse(
                    await packageResourceCreator.CreateBuiltIn(package, command.SpaceId, feed.Id, false, null, true, cancellationToken),
                    packageAdded);
            }
            catch (FileFormatException)
            {
                throw new DomainException("File format exception");
            }
            catch (OctopusPathTooLongException)
            {
                throw new DomainException("Package Name is too long");
            }
        }

        async Task<TemporaryFileHandle> CreateDeltaPackage(FileUploadRequest deltaFileUpload,
            PackageId packageId,
            IVersion baseVersion,
            CancellationToken cancellationToken)
        {
            // The hash check stays enabled, so Octodiff checks the rebuilt output against the hash
            // the delta carries.
            var deltaApplier = new DeltaApplier
            {
                SkipHashCheck = false
            };

            // The upload is first copied to its own temporary file. The base package stream is
            // opened inside the same using chain, so every stream and activity is disposed in
            // reverse order when the block ends.
            using (ActivitySources.Default.StartActivity("Writing delta to temporary file", ActivityKind.Internal))
            using (var temporaryDeltaFile = temporaryPackageFileProvider.Create("upload.delta", () => deltaFileUpload.OpenStream()))
            using (ActivitySources.Default.StartActivity("Applying delta", ActivityKind.Internal))
            await using (var basisStream = await builtInPackageRepository.GetPackageRaw(packageId.Value, baseVersion, cancellationToken))
            {
                // A missing base version makes the delta impossible to apply, so the lookup fails
                // with a not-found error rather than a domain error.
                if (basisStream == null)
                {
                    throw new EntityNotFoundException($"The base version '{baseVersion}' for package '{packageId.Value}' was not found.");
                }

                // GetFileName drops any directory part of the client-supplied name, leaving one
                // segment to validate and use in the temporary path.
                var deltaFileName = Path.GetFileName(deltaFileUpload.Filename);
                if (!PathSegmentValidator.IsValid(deltaFileName))
                {
                    throw new DomainException($"Package file name '{deltaFileUpload.Filename}' contains invalid characters.");
                }
                //We add a random string are we have to ensure the path is unique. C# has a generator function however this is only available for the default (non-sync) temp folder.
                var deltaFileRelativePath = Path.Combine($"pkgpush-{RandomStringGenerator.Generate(8)}", deltaFileName);

                // The delta file is opened read-only with read sharing for the length of the
                // apply.
                await using var deltaStream = temporaryDeltaFile.OpenFile(FileAccess.Read, FileShare.Read);
                // The out parameter receives the location of the new file, which outlives the
                // stream and is wrapped in the returned handle.
                await using var temporaryFileStream = fileSystem.CreateTemporaryFile(deltaFileRelativePath, out var temporaryFile);
                // Octodiff reads the base stream and the delta instructions and writes the
                // reconstructed package into the temporary file.
                deltaApplier.Apply(
                    basisStream,
                    new BinaryDeltaReader(deltaStream, new NullProgressReporter()),//We don't reported progress!
                    temporaryFileStream);

                // The streams close as the using blocks unwind, so the handle points to a fully
                // written file.
                return temporaryFileHandleFactory(temporaryFile);
            }
        }

        /// <summary>
        /// An explicit OverwriteMode wins. Otherwise Replace chooses the mode: true gives
        /// OverwriteExisting and false gives FailIfExists.
        /// </summary>
        OverwriteMode GetOverwriteMode(UploadBuiltInPackageDeltaCommand command)
        {
            if (command.OverwriteMode != null)
                return command.OverwriteMode.Value;

            if (command.Replace != null)
            {
                return command.Replace.Value ? OverwriteMode.OverwriteExisting : OverwriteMode.FailIfExists;
            }

            // Both values are null here, so this returns the enum's default value.
            return command.OverwriteMode.GetValueOrDefault();
        }
    }
}
