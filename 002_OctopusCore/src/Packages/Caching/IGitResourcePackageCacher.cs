/*
 * Acquires a package built from a Git resource into the package cache and reports progress to a
 * task log.
 */
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace Octopus.Core.Packages.Caching;

public interface IGitResourcePackageCacher
{
    Task<StoredPackage> AcquirePackageForCache(ITaskLog log, GitResourceIdentity gitResourceIdentity, CancellationToken cancellationToken);
}
