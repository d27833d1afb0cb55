/*
 * Identifies the Calamari deployment tool, using one constant string as both its deployment tool
 * ID and package tool ID.
 */
using CalvaDor.Extensibility.Sashimi.Server.Contracts.DeploymentTools;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.StepPackages
{
    public class CalamariDeploymentTool : PlatformAwareDeploymentTool
    {
        public const string CalamariId = "Calamari";
        
        public CalamariDeploymentTool() : base(new DeploymentToolId(CalamariId), CalamariId)
        {
        }
    }
}
