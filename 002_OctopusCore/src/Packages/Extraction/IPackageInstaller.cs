using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Diagnostics;

namespace Octopus.Core.Packages.Extraction
{
    /// <summary>
    /// Extracts packages from a file path or a stream; both overloads write into the same kind of
    /// directory.
    /// </summary>
    public interface IPackageInstaller
    {
        /// <summary>
        /// Extracts a package from disk.
        /// </summary>
        /// <param name="packageFile">The path to the package on disk, e.g. /path/to/MyPackage_1.2.3.x.nupkg</param>
        /// <param name="directory">The directory to extract into, which typically looks like /path/to/cache/MyPackage_1.2.3</param>
        /// <param name="log">Logging output</param>
        /// <param name="suppressNestedScriptWarning">If true, suppress warning for scripts nested more than one directory deep</param>
        /// <param name="cancellationToken"></param>
        /// <returns>The returned integer appears to be the number of bytes of the uncompressed package</returns>
        Task<int> Install(string packageFile, string directory, ILog log, bool suppressNestedScriptWarning, CancellationToken cancellationToken);

        /// <summary>
        /// Extracts a package from a storage stream
        /// </summary>
        /// <param name="packageStream">Stream containing the package bytes</param>
        /// <param name="directory">The directory to extract into, which typically looks like /path/to/cache/MyPackage_1.2.3</param>
        /// <param name="log">Logging output</param>
        /// <param name="suppressNestedScriptWarning">If true, suppress warning for scripts nested more than one directory deep</param>
        /// <param name="cancellationToken"></param>
        /// <returns>The returned integer is the number of bytes of the uncompressed package</returns>
        Task<int> Install(Stream packageStream, string directory, ILog log, bool suppressNestedScriptWarning, CancellationToken cancellationToken);
    }
}
