/*
 * Immutable holder for a package ID, version and file extension, all set once through the
 * constructor.
 */
using Octopus.Versioning;

namespace Octopus.Core.Packages
{
    public class PackageFileNameMetadata
    {
        public PackageFileNameMetadata(string packageId, IVersion version, string extension)
        {
            PackageId = packageId;
            Version = version;
            Extension = extension;
        }

        public string PackageId { get; }
        public IVersion Version { get; }
        public string Extension { get; }
    }
}
