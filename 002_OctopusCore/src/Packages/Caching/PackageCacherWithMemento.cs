/*
 * Puts memoization in front of the download-now downloader. Acquiring a package goes through a
 * memento keyed by PackageIdentity, and the real download runs only inside the factory the memento
 * invokes.
 */
using System.Threading.Tasks;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace Octopus.Core.Packages.Caching
{
    public class PackageCacherWithMemento : IPackageCacher
    {
        readonly DownloadNowPackageDownloader downloadNowPackageCacher;
        readonly DeploymentPackageDownloader.Memento<PackageIdentity, StoredPackage> packageMemento;

        public PackageCacherWithMemento(DownloadNowPackageDownloader downloadNowPackageCacher, DeploymentPackageDownloader.Memento<PackageIdentity, StoredPackage> packageMemento)
        {
            this.downloadNowPackageCacher = downloadNowPackageCacher;
            this.packageMemento = packageMemento;
        }

        public async Task<StoredPackage> AcquirePackageForCache(ITaskLog log, PackageIdentity packageIdentity, IPackageFeedProvider packageFeedProvider, PackageCachePolicy packageCachePolicy, System.Threading.CancellationToken cancellationToken)
        {
            // The cancellation token goes to the memento as well as being used inside the factory.
            return await packageMemento.GetOrAdd(packageIdentity, async () =>
                {
                    // Checked only when the factory actually runs, so a request cancelled before
                    // then does not start a download.
                    cancellationToken.ThrowIfCancellationRequested();
                    return await downloadNowPackageCacher.AcquirePackageForCache(log, packageIdentity, packageFeedProvider, packageCachePolicy, cancellationToken);
                },
                cancellationToken);
        }
    }
}
