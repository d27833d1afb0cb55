/*
 * Carries the id and version string of a pushed package, which PackageEvaluator reads to decide on
 * automatic release creation.
 */
namespace CalvaDor.Communications.Packages
{
    public class PackagePushedEvent {
        public PackagePushedEvent(string packageId, string version) {
            this.PackageId = packageId;
            this.Version = version;
        }

        public string PackageId { get; set; }
        public string Version { get; set; }
    }
}
