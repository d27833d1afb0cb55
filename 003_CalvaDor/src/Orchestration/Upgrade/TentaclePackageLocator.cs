/*
 * Locates the Tentacle package for a version in the directory of this assembly. It reads the
 * package metadata from that file and returns it as a stored package.
 */
using System.IO;
using System.Reflection;
using Octopus.Platform.Deployment;
using Octopus.Platform.Deployment.Packages;
using Octopus.Platform.Util;

namespace CalvaDor.Orchestration.Upgrade
{
    public class TentaclePackageLocator : ITentaclePackageLocator
    {
        /// <summary>
        /// Find the Tentacle package for the given version.
        /// </summary>
        public StoredPackage GetTentaclePackage(string version)
        {
            Assembly assembly = typeof(TentaclePackageLocator).Assembly;

            var assemblyPath = assembly.FullLocalPath();
            var directory = Path.GetDirectoryName(assemblyPath);
            // Version "2.0.1" resolves to Octopus.Tentacle.2.0.1.nupkg in that directory.
            var fullPath = Path.Combine(directory, string.Format("Octopus.Tentacle.{0}.nupkg", version));

            // The package id, version, hash and size all come from the file's own metadata, not
            // from the argument.
            var metadata = PackageMetadata.FromFile(fullPath);

            return new StoredPackage(metadata.PackageId, metadata.Version, fullPath, metadata.Hash, metadata.Size);
        }
    }
}
