/*
 * Tool base whose package ID ignores the platform: any platform string, even one outside the
 * supported list, resolves to a package named just by the tool ID.
 */
using CalvaDor.Extensibility.Sashimi.Server.Contracts.DeploymentTools;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.StepPackages
{
    public abstract class PlatformAgnosticDeploymentTool : PlatformAwareDeploymentTool
    {
        protected PlatformAgnosticDeploymentTool(DeploymentToolId id, string toolId) : base(id, toolId)
        {
        }

        public override DeploymentToolPackage GetCompatiblePackage(string platform)
        {
            return new(this, ToolId);
        }
    }
}
