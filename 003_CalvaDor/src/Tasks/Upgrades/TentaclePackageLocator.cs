/*
 * Finds the Tentacle package for a version as a .nupkg file in the directory of this assembly,
 * reads its metadata and describes it as a StoredPackage. Example: version "2.0.1" resolves to
 * Octopus.Tentacle.2.0.1.nupkg in that directory.
 */
using System.IO;
using Octopus.Tentacle.Contracts;
using Octopus.Core.Packages;

namespace CalvaDor.Tasks.Upgrades
{
    public class TentaclePackageLocator : ITentaclePackageLocator
    {
        public StoredPackage GetTentaclePackage(string version)
        {
            var assembly = typeof(TentaclePackageLocator).Assembly;
            var serverDirectory = Path.GetDirectoryName(assembly.FullLocalPath());
            var packageFileName = string.Format("Octopus.Tentacle.{0}.nupkg", version);
            var fullPath = Path.Combine(serverDirectory, packageFileName);

            var metadata = PackageMetadata.FromFile(fullPath);
            return new StoredPackage(metadata.PackageId, metadata.Version, fullPath, string.Empty, metadata.Size);
        }
    }
}
