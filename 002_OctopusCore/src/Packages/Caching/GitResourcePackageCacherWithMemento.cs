/*
 * Supplies stored packages for Git resources through a memento keyed by GitResourceIdentity.
 * AcquirePackageForCache gives the memento's GetOrAdd the identity and a factory that creates the
 * package with DownloadNowGitResourcePackageCacher, then awaits whatever GetOrAdd returns.
 */
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace Octopus.Core.Packages.Caching
{
    public class GitResourcePackageCacherWithMemento :
        IGitResourcePackageCacher
    {
        readonly DeploymentPackageDownloader.Memento<GitResourceIdentity, StoredPackage> gitResourceMemento;
        readonly DownloadNowGitResourcePackageCacher downloader;

        public GitResourcePackageCacherWithMemento(
            DownloadNowGitResourcePackageCacher downloader,
            DeploymentPackageDownloader.Memento<GitResourceIdentity, StoredPackage> gitResourceMemento
        )
        {
            this.gitResourceMemento = gitResourceMemento;
            this.downloader = downloader;
        }

        public async Task<StoredPackage> AcquirePackageForCache(
            ITaskLog log,
            GitResourceIdentity gitResourceIdentity,
            CancellationToken cancellationToken
        )
        {
            return await gitResourceMemento.GetOrAdd(gitResourceIdentity, 
                async () =>
                {
                    // The factory checks the token itself before starting package creation, so a
                    // cancellation raised before the factory runs stops it with no work done.
                    cancellationToken.ThrowIfCancellationRequested();
                    return await downloader.AddPackageToCache(log, gitResourceIdentity, cancellationToken);
                }, 
                cancellationToken);
        }
    }
}
