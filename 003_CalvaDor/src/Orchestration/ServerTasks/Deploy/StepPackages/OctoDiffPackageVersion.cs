/*
 * Pins a deployment tool package to the octodiff version constant, so callers supply only the
 * package and the version is always 1.0.0.
 */
using CalvaDor.Extensibility.Sashimi.Server.Contracts.DeploymentTools;
using CalvaDor.Orchestration.ServerTasks.Deploy.DeploymentPackage;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.StepPackages
{
    public class OctoDiffPackageVersion : DeploymentToolPackageVersion
    {
        public const string OctoDiffVersion = "1.0.0";

        public OctoDiffPackageVersion(DeploymentToolPackage package) : base(package, OctoDiffVersion)
        {
            
        }
    }
}
