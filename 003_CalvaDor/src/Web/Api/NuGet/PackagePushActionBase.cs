/*
 * Takes a single uploaded package file, copies it into a fresh temporary directory, reads its ID
 * and version, and stores it in the built-in package repository as a new or replacement entry.
 * Execute owns the upload stream and the temporary copy and cleans both up in its finally block.
 * Process does the storage work inside the shared transaction, raises a pushed notification and an
 * audit event, and then commits. Subclasses decide through AllowReplace whether an existing ID and
 * version may be overwritten, and through OnSuccess what a successful push returns.
 */
using System;
using System.IO;
using System.Linq;
using Nancy;
using NuGet.Packaging;
using Octopus.Core.BuiltInFeed;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.NuGet;
using Octopus.Core.Model.Projects;
using Octopus.Core.Packages;
using Octopus.Core.Packages.Extraction;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Spaces;
using CalvaDor.Communications.Packages;
using CalvaDor.Web.Infrastructure.Api;
using Octopus.Shared.Util;

namespace CalvaDor.Web.Api.NuGet
{
    public abstract class PackagePushActionBase<T>: CustomActionResponder<T> where T : CustomActionResponder<T>
    {
        private readonly IOctopusRelationalTransaction transaction;
        private readonly IBuiltInPackageRepository builtInPackageRepository;
        private readonly IOctopusFileSystem fileSystem;
        private readonly IEventStore eventStore;
        private readonly IPackageEvaluator packageEvaluator;
        private readonly IPackageExtractor packageExtractor;
        private readonly ISpacePartition spacePartition;

        /// <summary>
        /// This is read only when a package with the same ID and version already exists; false
        /// makes Process answer with a conflict.
        /// </summary>
        protected abstract bool AllowReplace { get; }

        protected PackagePushActionBase(IOctopusRelationalTransaction transaction, IBuiltInPackageRepository builtInPackageRepository, IOctopusFileSystem fileSystem, IEventStore eventStore, IPackageEvaluator packageEvaluator, IPackageExtractor packageExtractor, ISpacePartition spacePartition)
        {
            this.transaction = transaction;
            this.builtInPackageRepository = builtInPackageRepository;
            this.fileSystem = fileSystem;
            this.eventStore = eventStore;
            this.packageEvaluator = packageEvaluator;
            this.packageExtractor = packageExtractor;
            this.spacePartition = spacePartition;
        }

        protected override Permission ActionLevelPermission => Permission.None;

        protected override Response Execute()
        {
            // SingleOrDefault returns null when no file was posted and throws when more than one
            // was, so only a single-file upload proceeds.
            var packageFile = Request.Files.SingleOrDefault();
            if (packageFile == null)
            {
                return ErrorResponse.BadRequest("A package file must be provided");
            }

            if (packageFile.Value.Length == 0)
            {
                return ErrorResponse.BadRequest("The uploaded package file had length equal to 0. Please upload a non-empty file.");
            }

            // This stays null until the file is saved, so the finally block deletes a directory
            // only once one has been created.
            string temp = null;
            try
            {
                var fileName = ExtractFileName(packageFile.Name);

                temp = SaveToTemporaryLocation(packageFile, fileName);
                return Process(temp);
            }
            catch (FileFormatException exc)
            {
                // Only FileFormatException becomes a bad request here; other exceptions from
                // saving or processing propagate after the finally block has run.
                return UploadCompatible(ErrorResponse.BadRequest(exc.Message));
            }
            finally
            {
                packageFile.Value.Dispose();
                if (temp != null)
                {
                    // This removes the whole per-push directory that holds the saved file, not
                    // just the file itself.
                    fileSystem.DeleteDirectory(Path.GetDirectoryName(temp), DeletionOptions.TryThreeTimesIgnoreFailure);
                }
            }
        }

        protected abstract Response OnSuccess(IPackage package);

        protected virtual Response Process(string temp)
        {
            // Reads the package metadata, including ID and version, from the saved file, scoped to
            // the current space.
            var package = packageExtractor.GetIndexPackageData(temp, spacePartition.GetSpaceId<IndexedPackage>());

            if (!PackageIdValidator.IsValidPackageId(package.PackageId))
            {
                return ErrorResponse.BadRequest($"Package ID '{package.PackageId}' contains invalid characters. It must match the regex \"^\\w+([_.-]\\w+)*$\".");
            }

            var queryExecutor = transaction.AsUserWithAllPermissions();

            // A lookup by ID and exact version picks the branch: a match is replaced only when
            // AllowReplace is true and is otherwise refused with 409 Conflict, while no match adds
            // the package.
            var existingPackage = builtInPackageRepository.GetIndexedPackage(queryExecutor, package.PackageId, package.Version);
            if (existingPackage != null)
            {
                if (AllowReplace == false)
                {
                    return UploadCompatible(ErrorResponse.BadRequest(HttpStatusCode.Conflict, "A package with the same ID and version already exists."));
                }

                builtInPackageRepository.ReplacePackage(existingPackage, temp);
            }
            else
            {
                builtInPackageRepository.AddPackage(package, temp);
            }

            // This runs after the add or replace but before Commit, so an exception here or in the
            // audit steps below leaves Commit unreached.
            packageEvaluator.NotifyPackagePushed(new PackagePushedEvent(package.PackageId, package.Version.ToString()));

            // Log the NuGet package was "pushed" against the built-in feed
            var builtInFeed = builtInPackageRepository.GetFeed(transaction.AsUserWithAllPermissions());
            var auditEvent = Octopus.Core.Model.Events.Event.Build(EventCategory.Created, spacePartition.GetSpaceId<Octopus.Core.Model.Events.Event>())
                .Append("Package ").Append(package.PackageId).Append(" version ").Append(package.Version.ToString())
                .Append(" was pushed to the ").AppendReference(builtInFeed.Name, builtInFeed.Id)
                .Append(" feed");

            eventStore.Store(transaction.AsSystemRunner(), auditEvent); // system action
            transaction.Commit();

            // The package is re-read after the commit, so OnSuccess receives the stored record
            // rather than the metadata parsed from the upload.
            return UploadCompatible(OnSuccess(builtInPackageRepository.GetIndexedPackage(queryExecutor, package.PackageId, package.Version)));
        }

        protected static string ExtractFileName(string name)
        {
            // Names in MIME encoded-word form are decoded by cutting the 10-character prefix and
            // the last two characters and Base64-decoding the rest as UTF-8. For example,
            // '=?utf-8?B?YWJj?=' (length 16) gives Substring(10, 4) = 'YWJj', which decodes to
            // 'abc'. Other names pass through unchanged, and the prefix check is case-sensitive.
            if (!name.StartsWith("=?utf-8?B?"))
            {
                return name;
            }

            var base64FileName = name.Substring(10, name.Length - 12);
            return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(base64FileName));
        }

        private string SaveToTemporaryLocation(HttpFile packageFile, string name)
        {
            // Keeps only the last path segment of the client-supplied name.
            var fileName = Path.GetFileName(name);

            // We cannot trust nancy to give us a file with some extension due to it assuming everything before the 
            // first period to be the file name if there are multiple extensions
            fileName = FixNancyNotHandlingFileHeaders(fileName);

            // We will ensure any package without the extension will have nupkg at the end
            if (!Path.HasExtension(fileName))
            {
                fileName += ".nupkg";
            }

            // The random 8-character prefix gives each push its own directory name, and Execute
            // deletes that directory afterwards.
            var infoDirectory = Path.Combine("pkgpush-" + RandomStringGenerator.Generate(8), fileName);

            string tempFilePath;
            using (var tempStream = fileSystem.CreateTemporaryFile(infoDirectory, out tempFilePath))
            {
                packageFile.Value.CopyTo(tempStream);
            }

            return tempFilePath;
        }

        /// <summary>
        /// Given 'a.nupkg; filename*=UTF-8''a.nupkg', the split keeps 'a.nupkg'. A name with
        /// neither that marker nor invalid characters comes back unchanged.
        /// </summary>
        protected string FixNancyNotHandlingFileHeaders(string fileName)
        {
            // This is exceptionally naive, but should be enough to handle NuGet uploads
            if (fileName.Contains("filename*="))
                fileName = fileName.Split(new [] {';'})[0];
            
            // remove illegal characters from filename
            // applies to like dotnet cli when it passes in Octopus.Cli.1.0.0---win-x64.nupkg for filename*
            fileName = string.Join("", fileName.Split(Path.GetInvalidFileNameChars()));

            return fileName;
        }

        // ReSharper disable once UnusedMember.Local
        private static bool UsesPackage(DeploymentProcess deploymentProcess, string packageId)
        {
            return deploymentProcess.Steps.Any(
                s =>
                    s.Actions.Any(
                        a =>
                            a.Packages.Any(
                                p =>
                                    p.PackageId.Equals(packageId, StringComparison.OrdinalIgnoreCase))));
        }
    }
}
