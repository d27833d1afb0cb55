/*
 * Identifies the sashimi deployment tool, with one constant serving as both its deployment tool ID
 * and its package tool ID.
 */
using CalvaDor.Extensibility.Sashimi.Server.Contracts.DeploymentTools;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.StepPackages
{
    public class SashimiDeploymentTool : PlatformAwareDeploymentTool
    {
        public const string SashimiId = "sashimi";
        
        public SashimiDeploymentTool() : base(new DeploymentToolId(SashimiId), SashimiId)
        {
        }
    }
}
