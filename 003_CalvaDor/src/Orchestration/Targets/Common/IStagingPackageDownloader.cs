/*
 * Downloads the package named by packageIdentity from the given feed under a cache policy, using
 * the acquisition service. It returns the DownloadedPackageActionResult type that
 * IDownloadPackageOnAgentSteps also uses.
 */
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Core.Packages;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;

namespace CalvaDor.Orchestration.Targets.Common;

public interface IStagingPackageDownloader
{
    Task<DownloadedPackageActionResult> DownloadPackage(
        PackageIdentity packageIdentity,
        PackageCachePolicy packageCachePolicy,
        IPackageAcquisitionService execs,
        IPackageFeed packageFeed,
        ITaskLog logBlock,
        CancellationToken cancellationToken);
}
