/*
 * Acquires a package from the given feed provider into the cache. PackageCachePolicy picks whether
 * a cached copy may be reused or is bypassed.
 */
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace Octopus.Core.Packages.Caching;

public interface IPackageCacher
{
    Task<StoredPackage> AcquirePackageForCache(ITaskLog log, PackageIdentity packageIdentity, IPackageFeedProvider packageFeedProvider,  
        PackageCachePolicy packageCachePolicy, CancellationToken cancellationToken);
}
