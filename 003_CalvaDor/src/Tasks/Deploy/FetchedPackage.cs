/*
 * Holds a package already on local disk: its id, version, file path and size in bytes. It is built
 * either directly or from a package file's metadata.
 */
using System;

namespace CalvaDor.Tasks.Deploy
{
    public class FetchedPackage
    {
        public FetchedPackage(string packageId, string version, string fullPath, long size)
        {
            PackageId = packageId;
            Version = version;
            FullPath = fullPath;
            Size = size;
        }

        public string PackageId { get; set; }

        public string Version { get; set; }

        public string FullPath { get; private set; }

        public long Size { get; private set; }

        public static FetchedPackage FromFile(string filePath)
        {
            var package = Octopus.Shared.Contracts.PackageMetadata.FromFile(filePath);
            return new FetchedPackage(package.PackageId, package.Version, filePath, package.Size);
        }

        public override string ToString()
        {
            // Bytes become megabytes with two decimals, so 1572864 bytes gives "Pkg.1.0 (1.50
            // MB)".
            return PackageId + "." + Version + " (" + (Size / 1024.0 / 1024.0).ToString("n2") + " MB)";
        }
    }
}
