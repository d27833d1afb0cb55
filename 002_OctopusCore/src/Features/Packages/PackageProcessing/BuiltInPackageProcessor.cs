/*
 * Turns an uploaded package file into an indexed entry in a space's built-in feed. Process reads
 * the package metadata from the temporary file and rejects ids that fail the NuGet id check. It
 * then opens a store transaction and looks up an existing package with the same id and version.
 * Depending on the overwrite mode, it throws, returns the existing entry, replaces it or adds a
 * new one. After an add or a replace, it publishes a PackageUploadedEvent through the mediator and
 * reloads the stored package. BuiltInPackageProcessResult carries that package and whether it was
 * stored or only found.
 */
using Octopus.Core.BuiltInFeed;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Packages.MessageContracts;
using Octopus.Core.Model;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Model.NuGet;
using Octopus.Core.Model.Packages;
using Octopus.Core.Packages;
using Octopus.Core.Packages.Extraction;
using Octopus.Core.RelationalStorage;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Shared.Infrastructure.Logging;

namespace Octopus.Core.Features.Packages.PackageProcessing
{
    public class BuiltInPackageProcessor
    {
        readonly Serilog.ILogger logger;
        readonly IOctopusRelationalStore store;
        readonly IBuiltInPackageRepository builtInPackageRepository;
        readonly IPackageExtractor packageExtractor;
        /// <summary>
        /// Lazy, so the mediator is resolved only when Value is first read at the publish step, not
        /// when this processor is constructed.
        /// </summary>
        readonly Lazy<IMediator> mediator;

        public BuiltInPackageProcessor(
                   Serilog.ILogger logger,
            IOctopusRelationalStore store,
            IBuiltInPackageRepository builtInPackageRepository,
            IPackageExtractor packageExtractor,
            Lazy<IMediator> mediator)
        {
            this.logger = logger;
            this.store = store;
            this.builtInPackageRepository = builtInPackageRepository;
            this.packageExtractor = packageExtractor;
            this.mediator = mediator;
        }

        /// <summary>
        /// temp is the path to the package file. It is read for metadata and then handed to the
        /// repository for storage. The overwrite mode matters only when a package with the same id
        /// and version already exists.
        /// </summary>
        public async Task<BuiltInPackageProcessResult> Process(SpaceId spaceId, OverwriteMode overwriteMode, string temp, CancellationToken cancellationToken)
        {
            var packageData = packageExtractor.GetIndexPackageData(temp, logger.AsISystemLog());
            // The id check runs before any transaction is opened, so an invalid id throws
            // InvalidOperationException without touching the store.
            if (!PackageIdentityValidator.IsValidNugetPackageId(packageData.PackageId))
            {
                throw new InvalidOperationException($"Package ID '{packageData.PackageId}' contains invalid characters. It must match the regex \"^\\w+([_.-]\\w+)*$\".");
            }

            using var transaction = await store.BeginTransactionAsync(GetType().Name ?? "", cancellationToken);
            {
                // A new id is allocated and mapped into the candidate IndexedPackage before the
                // lookup, because both AddPackage and ReplacePackage take this new package object.
                var id = await transaction.AllocateIdAsync<IndexedPackage, string>(cancellationToken);
                var package = packageData.MapToNewIndexedPackage(spaceId, id);
                // Repository lookups below run in a context built from this transaction with all
                // permissions.
                var context = transaction.AsUserWithAllPermissions();
                var existingPackage = builtInPackageRepository.GetIndexedPackage(context, package.PackageId, package.Version);
                if (existingPackage != null)
                {
                    switch (overwriteMode)
                    {
                        case OverwriteMode.FailIfExists:
                            throw new DuplicateIdException(
                                "To override the existing version, please check the ‘Replace this version if it exists’ checkbox below.",
                                "A package with the same name and version already exists");

                        case OverwriteMode.IgnoreIfExists:
                            // Returns before the publish step, so no PackageUploadedEvent is
                            // raised and AddedToPackageStore is false.
                            return BuiltInPackageProcessResult.ExistingPackage(existingPackage);

                        case OverwriteMode.OverwriteExisting:
                            await builtInPackageRepository.ReplacePackage(existingPackage, package, temp, cancellationToken);
                            break;
                    }
                }
                else
                {
                    await builtInPackageRepository.AddPackage(package, temp, cancellationToken);
                }

                // Reached after either an add or a replace, so a replace also raises the event.
                await mediator.Value.Publish(new PackageUploadedEvent(spaceId, packageData.PackageId, packageData.Version), cancellationToken);

                // The package is read back from the repository by id and version instead of
                // returning the mapped object, so the result reflects what was stored. A replace
                // is also reported as added.
                return BuiltInPackageProcessResult.AddedPackage(builtInPackageRepository.GetIndexedPackage(context, packageData.PackageId, packageData.Version));
            }
        }
    }

    /// <summary>
    /// Outcome of Process: the indexed package and whether it went into the store. The flag is true
    /// for an add or a replace, and false when an existing package is returned under
    /// IgnoreIfExists. Outside a subclass, instances come only from the two factory methods.
    /// </summary>
    public class BuiltInPackageProcessResult
    {
        public IndexedPackage Package { get; }
        public bool AddedToPackageStore { get; }

        protected BuiltInPackageProcessResult(IndexedPackage package, bool addedToPackageStore)
        {
            Package = package;
            AddedToPackageStore = addedToPackageStore;
        }

        public static BuiltInPackageProcessResult AddedPackage(IndexedPackage package)
        {
            return new BuiltInPackageProcessResult(package, true);
        }

        public static BuiltInPackageProcessResult ExistingPackage(IndexedPackage package)
        {
            return new BuiltInPackageProcessResult(package, false);
        }

        /// <summary>
        /// Lets callers unpack both values, as in var (package, added) = result;
        /// </summary>
        public void Deconstruct(out IndexedPackage package, out bool addedToPackageStore)
        {
            package = Package;
            addedToPackageStore = AddedToPackageStore;
        }
    }
}
