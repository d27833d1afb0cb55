/*
 * Builds a stored package from a Git resource identity asynchronously, using the given log.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Diagnostics;

namespace Octopus.Core.Packages;

public interface IGitResourcePackageCreator
{
    Task<StoredPackage> CreatePackageForGitResource(GitResourceIdentity identity, ILog log, CancellationToken cancellationToken);
}
