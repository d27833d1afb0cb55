/*
 * Rebuilds a full package from an uploaded Octodiff binary delta and passes the result to the base
 * class's Process pipeline. The package ID, the base version (which must parse as a semantic
 * version) and exactly one non-empty uploaded file are checked in that order. The delta is applied
 * to the stored base package and written to a uniquely named temporary file. That file is then
 * processed by path, and OnSuccess turns the stored package into a 201 Created resource. The
 * finally block disposes the upload stream and deletes the temporary file on every path, including
 * error returns inside the try.
 */
using System.IO;
using System.Linq;
using Nancy;
using Octodiff.Core;
using Octodiff.Diagnostics;
using Octopus.Core.BuiltInFeed;
using Octopus.Core.Model.Events;
using Octopus.Core.Packages;
using Octopus.Core.Packages.Extraction;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Resources.Settings;
using Octopus.Core.Spaces;
using CalvaDor.Communications.Packages;
using CalvaDor.Web.Api.NuGet;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;
using Octopus.Shared.Util;
using Octopus.Versioning;

namespace CalvaDor.Web.Api.Actions.PackageRepository
{
    public class PackageRepositoryDeltaUploadAction : PackagePushActionBase<PackageRepositoryDeltaUploadAction>
    {
        static readonly ParameterProperty<string> packageIdParameter = RegisterParameter<string>("packageId", "Package ID of the package to be uploaded", true);

        static readonly ParameterProperty<string> baseVersionParameter = RegisterParameter<string>("baseVersion", "The version of the package that was used to create the signature", true);

        readonly IBuiltInPackageRepository builtInPackageRepository;
        readonly IOctopusFileSystem fileSystem;
        readonly PackageHelper packageHelper;

        public PackageRepositoryDeltaUploadAction(
            IBuiltInPackageRepository builtInPackageRepository,
            IOctopusFileSystem fileSystem,
            IOctopusRelationalTransaction transaction,
            IEventStore eventStore,
            IPackageEvaluator packageEvaluator,
            IPackageExtractor packageExtractor,
            PackageHelper packageHelper,
            ISpacePartition spacePartition) : base(transaction,
            builtInPackageRepository,
            fileSystem,
            eventStore,
            packageEvaluator,
            packageExtractor,
            spacePartition)
        {
            this.builtInPackageRepository = builtInPackageRepository;
            this.fileSystem = fileSystem;
            this.packageHelper = packageHelper;
        }

        /// <summary>
        /// Any query value that does not convert to true, including an absent "replace", leaves
        /// replacement off.
        /// </summary>
        protected override bool AllowReplace => ConvertArg<bool>(Request.Query.replace) == true;

        protected override Response Execute()
        {
            var packageId = packageIdParameter.GetValue(this);

            if (string.IsNullOrWhiteSpace(packageId))
            {
                return ErrorResponse.BadRequest("The package ID must be provided");
            }

            packageId = this.CorrectNancyDoubleDecoding(packageId);

            var baseVersionString = baseVersionParameter.GetValue(this);

            if (string.IsNullOrWhiteSpace(baseVersionString))
            {
                return ErrorResponse.BadRequest("The version of the base package must be provided");
            }

            // The version text is decoded the same way as the ID before parsing; text such as
            // "1.2.3" passes, while arbitrary text returns 400.
            if (!VersionFactory.TryCreateSemanticVersion(this.CorrectNancyDoubleDecoding(baseVersionString), out var baseVersion))
            {
                return ErrorResponse.BadRequest("Invalid semantic version supplied");
            }

            // No file gives null and a 400 response, but SingleOrDefault throws when more than one
            // file is posted, and the catch below does not handle that exception.
            var file = Request.Files.SingleOrDefault();
            if (file == null)
            {
                return ErrorResponse.BadRequest("A delta file must be provided");
            }

            // An empty delta is rejected before any repository or file-system work starts.
            if (file.Value.Length == 0)
            {
                return ErrorResponse.BadRequest("The uploaded delta file had length equal to 0. Please upload a non-empty file.");
            }

            var fileName = FixNancyNotHandlingFileHeaders(ExtractFileName(file.Name));
            // The random eight-character prefix keeps concurrent uploads that share a file name
            // apart, for example "pkgpush-ab12cd34" combined with "MyApp.delta".
            var tempFileName = Path.Combine("pkgpush-" + RandomStringGenerator.Generate(8), fileName);
            // This stays null until CreateTemporaryFile assigns it, and the finally block relies
            // on that to know whether a temporary file exists.
            string newPackagePath = null;

            // Hash checking stays enabled, so Octodiff verifies the patch instead of silently
            // writing a mismatched package.
            var deltaApplier = new DeltaApplier
            {
                SkipHashCheck = false
            };

            try
            {
                // A return from inside this block still runs the finally block; newPackagePath is
                // null at that point, so only the upload stream is disposed.
                using (var baseFileToPatchFrom = builtInPackageRepository.GetPackageRaw(packageId, baseVersion))
                {
                    if (baseFileToPatchFrom == null)
                    {
                        return ErrorResponse.NotFound("Base package not found");
                    }

                    // The inner using closes the temporary file before Process opens it by path.
                    using (var newPackage = fileSystem.CreateTemporaryFile(tempFileName, out newPackagePath))
                    {
                        deltaApplier.Apply(baseFileToPatchFrom, new BinaryDeltaReader(file.Value, new NullProgressReporter()), newPackage);
                    }
                }

                // Process runs after both streams are closed and before the finally block deletes
                // the temporary file.
                return Process(newPackagePath);
            }
            catch (FileFormatException ex)
            {
                // A delta that Octodiff cannot read becomes a 400 response carrying the exception
                // message instead of an unhandled error.
                return UploadCompatible(ErrorResponse.BadRequest(ex.Message));
            }
            finally
            {
                file.Value.Dispose();
                if (newPackagePath != null)
                {
                    // Cleanup happens only after Process has finished with the rebuilt package.
                    fileSystem.DeleteFile(newPackagePath, DeletionOptions.TryThreeTimesIgnoreFailure);
                }
            }
        }

        /// <summary>
        /// Returns 201 Created with the package resource, tagged with the built-in feed's ID.
        /// </summary>
        protected override Response OnSuccess(IPackage package)
        {
            var feed = builtInPackageRepository.GetFeed();
            return Response.AsOctopusJson(packageHelper.ToBuiltInPackageResource(package, feed.Id), HttpStatusCode.Created);
        }
    }
}
