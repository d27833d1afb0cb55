using System;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.DeploymentTools;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.StepPackages
{
    /// <summary>
    /// Node runtime tool. Its package ids are formed as "node.&lt;platform&gt;", with a few
    /// platforms overridden below.
    /// </summary>
    public class NodeDeploymentTool : PlatformAwareDeploymentTool
    {
        public const string NodeId = "node";
        
        public NodeDeploymentTool() : base(new DeploymentToolId(NodeId), NodeId)
        {
        }
        
        public override DeploymentToolPackage? GetCompatiblePackage(string platform)
        {
            // An unsupported platform returns null, where the base class would still build an id.
            if (!SupportedPlatforms.Contains(platform))
                return null;

            if (platform.Equals("win-x64", StringComparison.OrdinalIgnoreCase))
            {
                // We can use the 'win' package for all Windows releases
                return new(this, ToolId + ".win-x64");
            }

            // 32-bit ARM is served by its own package, so it resolves to
            // "node.linux-arm".
            if (platform.Equals("linux-arm", StringComparison.OrdinalIgnoreCase))
            {
                return new(this, ToolId + ".linux-arm");
            }

            if (platform.Equals("linux-arm64", StringComparison.OrdinalIgnoreCase))
            {
                return new(this, ToolId + ".linux-arm64");
            }

            // All other supported platforms can use the default
            return base.GetCompatiblePackage(platform);
        }
    }
}
