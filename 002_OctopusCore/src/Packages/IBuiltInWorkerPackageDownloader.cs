/*
 * Downloads one package identity from a given feed, logging to a task log, and returns the stored
 * package.
 */
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace Octopus.Core.Packages;

public interface IBuiltInWorkerPackageDownloader
{
    Task<StoredPackage> Download(PackageIdentity packageIdentity, IPackageFeed packageFeed, ITaskLog taskLog, CancellationToken cancellationToken);
}
