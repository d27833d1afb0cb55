/*
 * Stages a package for a target by one of two routes: the agent downloads it itself, or the
 * package is downloaded and then pushed to the agent, with delta compression and cache options.
 * Both routes take precondition checks and return the staged package.
 */
using System.Collections.Generic;
using Octopus.Core.Packages;

namespace CalvaDor.Orchestration.Targets.Common
{
    public interface IPackageStagingMediator
    {
        StagedPackage DownloadPackageOnAgent(PackageIdentity packageIdentity, IDeploymentPackageDownloader deploymentPackageDownloader, IEnumerable<ITargetPreconditionCheck> preconditions);

        StagedPackage DownloadPackageAndPushToAgent(PackageIdentity packageIdentity, IDeploymentPackageDownloader deploymentPackageDownloader,
            DeltaCompressionOptions deltaCompressionOptions, PackageCacheOptions packageCacheOptions, IEnumerable<ITargetPreconditionCheck> preconditions);
    }
}
