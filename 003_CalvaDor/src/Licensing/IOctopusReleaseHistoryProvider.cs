/*
 * Returns release history relative to a given semantic version.
 */
using Octopus.Versioning.Semver;

namespace CalvaDor.Licensing
{
    public interface IOctopusReleaseHistoryProvider
    {
        OctopusRelease[] GetReleaseHistory(SemanticVersion currentVersion);
    }
}
