/*
 * A feed with a local package cache. One method downloads a package version into the cache. The
 * other looks up a cached copy by id, version and expected hash, and its OrDefault name warns
 * callers to check the result.
 */
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Versioning;

namespace Octopus.Core.Packages;

public interface IPackageFeedWithLocalCache : IPackageFeed
{
    Task<StoredPackage> DownloadPackageToLocalCache(string packageId, IVersion version, ITaskLog log, CancellationToken cancellationToken);
    Task<StoredPackage> GetLocallyCachedPackageOrDefault(string packageId, IVersion version, string expectedPackageHash, CancellationToken cancellationToken);
}
