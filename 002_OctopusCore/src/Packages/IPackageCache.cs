/*
 * Looks up cached packages by identity, file extension and hash, and creates cache entries through
 * a delegate the caller supplies.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.Packages;

public interface IPackageCache
{
    /// <summary>
    /// The nullable return means a lookup may find no matching cached package.
    /// </summary>
    StoredPackage? GetPackage(PackageIdentity identifier, string expectedFileExtension, string expectedPackageHash);
    /// <summary>
    /// The file variant passes the delegate a string and the stream variant passes it a Stream,
    /// each with the cancellation token.
    /// </summary>
    Task<StoredPackage> CreateCachedPackageWithFile(PackageIdentity identifier, string fileExtension, Func<string, CancellationToken, Task> createCachedPackageAction, CancellationToken cancellationToken);
    Task<StoredPackage> CreateCachedPackageWithStream(PackageIdentity identifier, string fileExtension, Func<Stream, CancellationToken, Task> createCachedPackageAction, CancellationToken cancellationToken);
}
