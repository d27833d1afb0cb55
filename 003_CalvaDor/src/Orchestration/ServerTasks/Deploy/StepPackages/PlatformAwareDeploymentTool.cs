using CalvaDor.Extensibility.Sashimi.Server.Contracts.DeploymentTools;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.StepPackages
{
    /// <summary>
    /// Base for tools whose package id depends on the platform. For example, ToolId "octodiff" on
    /// "linux-x64" gives "octodiff.linux-x64".
    /// </summary>
    public abstract class PlatformAwareDeploymentTool : IDeploymentTool
    {
        protected PlatformAwareDeploymentTool(DeploymentToolId id, string toolId)
        {
            Id = id;
            ToolId = toolId;
            // The path variable is "Octopus.Tool." plus the tool id, for example
            // "Octopus.Tool.node".
            this.ToolPathVariableToSet = ToolVariable(ToolId);
            SupportedPlatforms = [ "win-x64", "linux-x64", "osx-x64", "linux-arm", "linux-arm64" ];
        }

        public virtual DeploymentToolId Id { get; }

        /// <summary>
        /// Gets the ID that will be used to uniquely identify the node package
        /// that will be discovered on the package feed.
        ///
        /// We don't version nodejs, instead we include the version of nodejs our
        /// javascript executor
        /// depends on - and our agents automatically keep this up to date.
        ///
        /// This package ID is distinct from <see cref="Id"/>, because as we expect Node
        /// under all OSes, it is not possible to rely purely on an ID like <c>"node"</c>
        /// to achieve this goal.
        /// </summary>
        public string ToolId { get; }

        /// <summary>
        /// The directory under the Calamari program directory where this deployment tool is located.
        /// By default, this is the ID of the deployment tool.
        /// </summary>
        public string SubFolder => null;

        public bool AddToPath => false;
        public string ToolPathVariableToSet { get; }
        public string[] SupportedPlatforms { get; }
        
        private static string ToolVariable(string toolName) => "Octopus.Tool." + toolName;

        public virtual DeploymentToolPackage GetCompatiblePackage(string platform)
        {
            // We are opting not to filter the supported platforms on the default deployment tool platform
            // As we consume a tool package based on the version of Calamari.JavaScriptV8 rather than the Octopus.Tool.node.
            // For example: we'll consume `node.win-x64.14.17.1.nupkg` which is the version
            // Calamari.JavaScriptV8 depends on opposed to the latest version.
            return new(this, ToolId + "." + platform);
        }
    }
}
