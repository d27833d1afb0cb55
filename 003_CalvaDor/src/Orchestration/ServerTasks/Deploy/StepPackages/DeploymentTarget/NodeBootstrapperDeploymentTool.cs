/*
 * Defines a platform-agnostic deployment tool whose id and name are both the fixed string
 * node.bootstrapper.
 */
using CalvaDor.Extensibility.Sashimi.Server.Contracts.DeploymentTools;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.StepPackages.DeploymentTarget
{
    public class NodeBootstrapperDeploymentTool : PlatformAgnosticDeploymentTool
    {
        public NodeBootstrapperDeploymentTool()
            : base(new DeploymentToolId("node.bootstrapper"), "node.bootstrapper")
        {
        }
    }}
