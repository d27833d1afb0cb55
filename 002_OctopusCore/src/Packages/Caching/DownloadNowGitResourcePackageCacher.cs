/*
 * Creates a stored package for a Git resource straight away by passing the identity, task log and
 * cancellation token to the injected IGitResourcePackageCreator; it keeps no state and adds no
 * caching of its own, and GitResourcePackageCacherWithMemento calls it from its memento factory.
 */
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace Octopus.Core.Packages.Caching
{
    public class DownloadNowGitResourcePackageCacher
    {
        readonly IGitResourcePackageCreator gitResourcePackageCreator;

        public DownloadNowGitResourcePackageCacher(
            IGitResourcePackageCreator gitResourcePackageCreator
        )
        {
            this.gitResourcePackageCreator = gitResourcePackageCreator;
        }

        public async Task<StoredPackage> AddPackageToCache(ITaskLog log, GitResourceIdentity gitResourceIdentity, CancellationToken cancellationToken)
        {
            return await gitResourcePackageCreator.CreatePackageForGitResource(gitResourceIdentity, log, cancellationToken);
        }
    }
}
