/*
 * Offers two ways to stage a package for a target: have the agent download it itself, or download
 * it here and push it to the agent, optionally with delta compression. Both take the preconditions
 * to check and return the staged package.
 */
using Octopus.Core.Packages;
using System.Collections.Generic;

namespace Octopus.Worker.Common
{
    public interface IPackageStagingMediator
    {
        StagedPackage DownloadPackageOnAgent(
            PackageIdentifier packageIdentifier,
            IDeploymentPackageDownloader deploymentPackageDownloader,
            IEnumerable<ITargetPreconditionCheck> preconditions);

        StagedPackage DownloadPackageAndPushToAgent(
            PackageIdentifier packageIdentifier,
            IDeploymentPackageDownloader deploymentPackageDownloader,
            bool deltaCompressionEnabled,
            bool isRawScripting,
            IEnumerable<ITargetPreconditionCheck> preconditions);
    }
}
