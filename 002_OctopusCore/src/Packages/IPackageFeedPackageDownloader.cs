/*
 * Downloads a package identity through a feed that has a local cache, following the given cache
 * policy, logging to the task log and returning the stored package.
 */
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace Octopus.Core.Packages;

public interface IPackageFeedPackageDownloader
{
    Task<StoredPackage> DownloadPackageFromCachedFeed(PackageIdentity identifier,
                                                      IPackageFeedWithLocalCache cachedPackagedFeed,
                                                      PackageCachePolicy packageCachePolicy,
                                                      ITaskLog log,
                                                      CancellationToken cancellationToken);
}
