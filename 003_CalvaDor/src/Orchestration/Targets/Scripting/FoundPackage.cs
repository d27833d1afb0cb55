/*
 * Describes a package found on a target and turns its version text into an IVersion, using the
 * format named by versionFormat.
 */
using Octopus.Versioning;

namespace CalvaDor.Orchestration.Targets.Scripting
{
    public class FoundPackage
    {
        public string PackageId { get; }
        public IVersion Version { get; }
        public string RemotePath { get; }
        public string Hash { get; }
        public string FileExtension { get; }

        public FoundPackage(string packageId, string version, string versionFormat, string remotePath, string hash, string fileExtension)
        {
            PackageId = packageId;
            // Enum.TryParse is case-sensitive here, so an unknown, null or differently cased
            // format name falls back to Semver instead of failing.
            if (!System.Enum.TryParse(versionFormat, out VersionFormat format))
            {
                format = VersionFormat.Semver;
            }

            Version = VersionFactory.CreateVersion(version, format);
            RemotePath = remotePath;
            Hash = hash;
            FileExtension = fileExtension;
        }
    }
}
