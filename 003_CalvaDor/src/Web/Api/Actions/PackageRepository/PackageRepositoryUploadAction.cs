/*
 * Accepts a package pushed to the built-in package repository. It relies on PackagePushActionBase
 * for the upload work, which receives the transaction, repository, file system, event store,
 * evaluator, extractor and space partition. This class supplies only the replace policy and the
 * response built when the upload succeeds.
 */
using Nancy;
using Octopus.Core.BuiltInFeed;
using Octopus.Core.Model.Events;
using Octopus.Core.Packages;
using Octopus.Core.Packages.Extraction;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Spaces;
using CalvaDor.Communications.Packages;
using CalvaDor.Web.Api.NuGet;
using CalvaDor.Web.Infrastructure;
using Octopus.Shared.Util;

namespace CalvaDor.Web.Api.Actions.PackageRepository
{
    public class PackageRepositoryUploadAction : PackagePushActionBase<PackageRepositoryUploadAction>
    {
        private readonly IBuiltInPackageRepository builtInPackageRepository;
        private readonly PackageHelper packageHelper;

        public PackageRepositoryUploadAction(IBuiltInPackageRepository builtInPackageRepository,
                                             IOctopusFileSystem fileSystem,
                                             IOctopusRelationalTransaction transaction,
                                             IEventStore eventStore,
                                             IPackageEvaluator packageEvaluator,
                                             IPackageExtractor packageExtractor,
                                             PackageHelper packageHelper,
                                             ISpacePartition spacePartition) 
            : base(transaction, 
                   builtInPackageRepository, 
                   fileSystem, 
                   eventStore, 
                   packageEvaluator, 
                   packageExtractor, 
                   spacePartition)
        {
            this.builtInPackageRepository = builtInPackageRepository;
            this.packageHelper = packageHelper;
        }

        /// <summary>
        /// Replacing an existing package happens only when the "replace" query-string argument
        /// converts to true; without it, no replacement is requested.
        /// </summary>
        protected override bool AllowReplace => ConvertArg<bool>(Request.Query.replace) == true;

        /// <summary>
        /// The stored package is returned as a built-in package resource tagged with the built-in
        /// feed's id, with status 201 Created.
        /// </summary>
        protected override Response OnSuccess(IPackage package) 
            => Response.AsOctopusJson(
                packageHelper.ToBuiltInPackageResource(package, builtInPackageRepository.GetFeed().Id, false), 
                HttpStatusCode.Created);
    }
}
