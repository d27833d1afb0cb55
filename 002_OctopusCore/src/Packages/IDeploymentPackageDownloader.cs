/*
 * Extends feed lookup with a package cache policy, dependency downloads that return a
 * StoredPackage, and a lookup of the locally cached feed for a package identity.
 */
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace Octopus.Core.Packages;

public interface IDeploymentPackageDownloader : IPackageFeedProvider
{
    PackageCachePolicy PackageCachePolicy { get; }

    Task<StoredPackage> DownloadDependency(ITaskLog log, DependencyIdentity identifier, CancellationToken cancellationToken);

    IPackageFeedWithLocalCache GetPackageFeedWithLocalCacheFor(PackageIdentity identifier);
}
