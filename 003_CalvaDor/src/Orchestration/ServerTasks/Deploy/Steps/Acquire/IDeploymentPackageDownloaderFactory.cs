/*
 * Builds a package downloader from a cache policy and two cachers, one for packages and one for
 * git resources, so caching behaviour is fixed when the downloader is created.
 */
using Octopus.Core.Packages;
using Octopus.Core.Packages.Caching;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire
{
    public interface IDeploymentPackageDownloaderFactory
    {
        IDeploymentPackageDownloader CreatePackageDownloader(
            PackageCachePolicy packageCachePolicy,
            IPackageCacher packageCacher,
            IGitResourcePackageCacher gitResourcePackageCacher);
    }
}
