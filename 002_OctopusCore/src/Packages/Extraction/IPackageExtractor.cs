/*
 * A package installer that also lists its supported extensions and reads index data from a package
 * file.
 */
using Octopus.Diagnostics;

namespace Octopus.Core.Packages.Extraction
{
    public interface IPackageExtractor : IPackageInstaller
    {
        string[] SupportedExtensions { get; }
        IndexedPackageData GetIndexPackageData(string packageFile, ILog log);
    }
}
