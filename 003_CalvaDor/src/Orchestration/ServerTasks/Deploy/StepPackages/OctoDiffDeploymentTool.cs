/*
 * Identifies the octodiff deployment tool; a single constant serves as both its deployment tool ID
 * and its package tool ID.
 */
using CalvaDor.Extensibility.Sashimi.Server.Contracts.DeploymentTools;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.StepPackages
{
    public class OctoDiffDeploymentTool : PlatformAwareDeploymentTool
    {
        public const string OctoDiff = "octodiff";
        
        public OctoDiffDeploymentTool() : base(new DeploymentToolId(OctoDiff), OctoDiff)
        {
        }
    }
}
