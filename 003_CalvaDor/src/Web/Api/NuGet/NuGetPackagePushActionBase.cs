/*
 * Accepts one uploaded package file and stores it in the built-in feed. The upload is copied to a
 * temporary file and its ID and version are read from it. Next comes a check for an existing
 * package with the same ID and version, and then a permission check. The package is then added, a
 * pushed notification and an audit event are raised, and the transaction is committed. Subclasses
 * decide whether an existing version may be replaced and build the success response.
 */
using System;
using System.IO;
using System.Linq;
using Nancy;
using NuGet;
using Octopus.Client.Model;
using Octopus.Core.BuiltInFeed;
using Octopus.Core.Model;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.NuGet;
using Octopus.Core.Model.Projects;
using Octopus.Core.Packages;
using Octopus.Core.Packages.Extraction;
using Octopus.Core.RelationalStorage;
using CalvaDor.Communications.Packages;
using CalvaDor.Web.Infrastructure.Api;
using Octopus.Shared.Util;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace CalvaDor.Web.Api.NuGet
{
    /// <summary>
    /// The self-referencing constraint lets CustomActionResponder be typed by the concrete
    /// responder that derives from this base.
    /// </summary>
    public abstract class NuGetPackagePushActionBase<T> : CustomActionResponder<T> 
        where T : CustomActionResponder<T>
    {
        readonly IBuiltInPackageRepository builtInPackageRepository;
        readonly IOctopusFileSystem fileSystem;
        readonly IRelationalTransaction transaction;
        readonly IEventStore eventStore;
        readonly IPackageEvaluator packageEvaluator;
        readonly IPackageExtractor packageExtractor;

        protected NuGetPackagePushActionBase(
            IBuiltInPackageRepository builtInPackageRepository, 
            IOctopusFileSystem fileSystem, 
            IRelationalTransaction transaction, 
            IEventStore eventStore, 
            IPackageEvaluator packageEvaluator,
            IPackageExtractor packageExtractor)
        {
            this.builtInPackageRepository = builtInPackageRepository;
            this.fileSystem = fileSystem;
            this.transaction = transaction;
            this.eventStore = eventStore;
            this.packageEvaluator = packageEvaluator;
            this.packageExtractor = packageExtractor;
        }

        /// <summary>
        /// When false, pushing an ID and version that already exists returns BadRequest instead of
        /// replacing the stored package.
        /// </summary>
        protected abstract bool AllowReplace { get; }

        protected override Response Execute()
        {
            // SingleOrDefault gives null when no file was posted, and throws if more than one file
            // was posted.
            var packageFile = Request.Files.SingleOrDefault();
            if (packageFile == null)
            {
                return ErrorResponse.BadRequest("A package file must be provided");
            }

            // Declared outside the try so the finally block can delete the temporary copy
            // whichever branch returns.
            string tempFileLocation = null;

            try
            {
                tempFileLocation = SaveToTemporaryLocation(packageFile);

                // Reads the package ID and version from the saved copy; an unreadable file throws
                // FileFormatException, which is caught below.
                var pkg = packageExtractor.GetIndexPackageData(tempFileLocation);

                var feed = builtInPackageRepository.CreateFeed();
                var existingPackage = feed.GetPackage(pkg.PackageId, pkg.Version);
                if (existingPackage != null)
                {
                    // An existing version is replaced only when AllowReplace is true and the
                    // caller passes the PackageReplace check; it is removed before the new file is
                    // added.
                    if (!AllowReplace)
                        return UploadCompatible(ErrorResponse.BadRequest("A package with the same ID and version already exists."));

                    VerifyPermissionFor(pkg.PackageId, Permission.PackageReplace);
                    builtInPackageRepository.RemovePackage(existingPackage);
                }
                else
                {
                    // A new ID and version needs PackagePush, not PackageReplace.
                    VerifyPermissionFor(pkg.PackageId, Permission.PackagePush);
                }

                builtInPackageRepository.AddPackage(pkg, tempFileLocation);
                packageEvaluator.NotifyPackagePushed(new PackagePushedEvent(pkg.PackageId, pkg.Version.ToString(), OctopusPrincipal));

                // The reference label is the text after the first "-" in Feed.BuiltInId; if there
                // is no "-", IndexOf gives -1, the start index becomes 0 and the whole ID is used.
                var ev = Event.Build(EventCategory.Information)
                    .Append("Package ")
                    .Append(pkg.PackageId)
                    .Append(" version ")
                    .Append(pkg.Version.ToString())
                    .Append(" was pushed to the ")
                    .AppendReference(Feed.BuiltInId.Substring(Feed.BuiltInId.IndexOf("-", StringComparison.OrdinalIgnoreCase) + 1), Feed.BuiltInId)
                    .Append(" feed");

                eventStore.Store(transaction, ev, OctopusPrincipal);

                // Committed only after the event is stored, so the audit entry is written in the
                // same transaction as the push.
                transaction.Commit();

                // Reads the package back from the feed so the subclass responds with the stored
                // package.
                return UploadCompatible(OnSuccess(feed.GetPackage(pkg.PackageId, pkg.Version)));
            }
            catch (FileFormatException)
            {
                return UploadCompatible(ErrorResponse.BadRequest("The uploaded file isn't in a supported package format."));
            }
            finally
            {
                // The uploaded stream is disposed on every path; the temporary file is deleted
                // only if it was created.
                packageFile.Value.Dispose();
                if (tempFileLocation != null)
                {
                    fileSystem.DeleteFile(tempFileLocation);
                }
            }
        }

        /// <summary>
        /// Path.GetFileName keeps only the file name part of the client-supplied name. A name with
        /// no extension, such as "MyApp", gets Constants.PackageExtension appended.
        /// </summary>
        string SaveToTemporaryLocation(HttpFile packageFile)
        {
            var name = Path.GetFileName(packageFile.Name);
            if (!Path.HasExtension(name))
                name += Constants.PackageExtension;

            string tempFileName;
            using (var file = fileSystem.CreateTemporaryFile(name, out tempFileName))
            {
                packageFile.Value.CopyTo(file);
            }

            return tempFileName;
        }

        protected abstract Response OnSuccess(Octopus.Core.Packages.IPackage package);
        
        /// <summary>
        /// Returns early, without querying, when the principal has no restrictions for the
        /// permission. Otherwise it checks the permission against each project whose non-frozen
        /// deployment process references the package ID. If no such project exists, no check is
        /// made.
        /// </summary>
        void VerifyPermissionFor(string nuGetPackageId, Permission permission)
        {
            if (!OctopusPrincipal.GetRestrictions(permission).Any())
                return;

            var deploymentProcesses = transaction.Query<DeploymentProcess>()
                .Where("IsFrozen = 0")
                .ToList();

            var projectIds = deploymentProcesses
                .Where(p => UsesPackage(p, nuGetPackageId))
                .Select(p => p.OwnerId)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();

            foreach (var projectId in projectIds)
                OctopusPrincipal.VerifyAuthorizedFor(permission, projectId);
        }

        /// <summary>
        /// True when any action in any step has a non-blank NuGet package ID property equal to the
        /// given ID, ignoring case.
        /// </summary>
        static bool UsesPackage(DeploymentProcess deploymentProcess, string nuGetPackageId)
        {
            return deploymentProcess.Steps
                .Any(s => s.Actions
                    .Any(a =>
                    {
                        PropertyValue packageIdValue;
                        return a.Properties.TryGetValue(SpecialVariables.Action.Package.NuGetPackageId, out packageIdValue) &&
                               packageIdValue != null &&
                               !String.IsNullOrWhiteSpace(packageIdValue.Value) &&
                               packageIdValue.Value.Equals(nuGetPackageId, StringComparison.OrdinalIgnoreCase);
                    }));
        }
    }
}
