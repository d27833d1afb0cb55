/*
 * The changes one release contributes: its version, set through the constructor by
 * Newtonsoft.Json, optional notes, and per-package build information, which defaults to an empty
 * array.
 */
using Newtonsoft.Json;
using CalvaDor.MessageContracts.Features.BuildInformation;

namespace Octopus.Core.Model.Projects
{
    public class ReleaseChanges
    {
        [JsonConstructor]
        public ReleaseChanges(string version)
        {
            Version = version;
        }

        public string Version { get; }
        public string? ReleaseNotes { get; set; }
        public ReleasePackageVersionBuildInformation[] VersionBuildInformation { get; set; } = Array.Empty<ReleasePackageVersionBuildInformation>();
    }
}
