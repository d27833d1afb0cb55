/*
 * Describes a package found at a remote path, parsing its version text into an IVersion when the
 * object is constructed.
 */
using Octopus.Versioning;

namespace Octopus.Core.Orchestration.Targets.Scripting
{
    public class FoundPackage
    {
        public FoundPackage(string packageId, string version, string versionFormat, string remotePath, string? hash, string? fileExtension)
        {
            PackageId = packageId;

            // The format name is matched ignoring case, so "SEMVER" matches Semver. An
            // unrecognised name such as "unknown" also falls back to Semver instead of failing.
            if (!Enum.TryParse(versionFormat, true, out VersionFormat format))
                format = VersionFormat.Semver;

            // The version text is parsed with the resolved format, so a wrong format name still
            // yields a Semver parse.
            Version = VersionFactory.CreateVersion(version, format);
            RemotePath = remotePath;
            Hash = hash;
            FileExtension = fileExtension;
        }

        public string PackageId { get; }
        public IVersion Version { get; }
        public string RemotePath { get; }
        public string? Hash { get; }
        public string? FileExtension { get; }
    }
}
