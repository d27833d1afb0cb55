/*
 * Per-release deployment defaults. A new instance starts with a versioning template set to the
 * default variable and a fresh connectivity policy; the boolean flags start false and
 * DeploymentChangesTemplate starts null.
 */
using CalvaDor.MessageContracts.Features.Projects;
using Octopus.Core.ExecutionsV2.Connectivity;

namespace Octopus.Core.Model.Projects
{
    public class ReleaseDeploymentSettings
    {
        public ReleaseDeploymentSettings()
        {
            VersioningStrategy = new VersioningStrategy { Template = VersioningStrategyExtensions.DefaultVariable };
            ConnectivityPolicy = new DeploymentConnectivityPolicy();
        }

        public bool DefaultToSkipIfAlreadyInstalled { get; set; }
        public DeploymentConnectivityPolicy ConnectivityPolicy { get; set; }
        public GuidedFailureMode DefaultGuidedFailureMode { get; set; }
        public string? DeploymentChangesTemplate { get; set; }
        public VersioningStrategy VersioningStrategy { get; set; }
        public bool ForcePackageDownload { get; set; }
        public bool FailTargetDiscovery { get; set; }
    }
}
