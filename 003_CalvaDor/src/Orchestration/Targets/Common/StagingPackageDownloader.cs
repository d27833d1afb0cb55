/*
 * Downloads a staging package by delegating to the given acquisition service. It passes the
 * identity's id and version, the feed's configuration, the log, the token and the cache policy,
 * and adds no logic of its own.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Packages;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;

namespace CalvaDor.Orchestration.Targets.Common
{
    public class StagingPackageDownloader : IStagingPackageDownloader
    {
        public async Task<DownloadedPackageActionResult> DownloadPackage(PackageIdentity packageIdentity, PackageCachePolicy packageCachePolicy, IPackageAcquisitionService execs, IPackageFeed packageFeed, ITaskLog logBlock, CancellationToken cancellationToken)
        {
            return await execs.DownloadPackage(packageIdentity.Id, packageIdentity.Version, packageFeed.GetConfiguration(), logBlock, cancellationToken, packageCachePolicy);
        }
    }
}
