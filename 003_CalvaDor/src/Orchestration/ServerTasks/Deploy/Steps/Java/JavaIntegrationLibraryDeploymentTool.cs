/*
 * Declares the Java integration library as an in-path deployment tool for all known platforms,
 * using one string as both its id and its name, and publishes a shared instance through
 * JavaTools.IntegrationLibrary.
 */
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Actions;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.DeploymentTools;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Java
{
    public static class JavaTools
    {
        public static IDeploymentTool IntegrationLibrary = new JavaIntegrationLibraryDeploymentTool();
    }

    public class JavaIntegrationLibraryDeploymentTool : InPathDeploymentTool
    {
        public JavaIntegrationLibraryDeploymentTool() : base(
            new DeploymentToolId("Octopus.Dependencies.Java"), 
            "Octopus.Dependencies.Java", 
            null, 
            "JavaIntegrationLibraryPackagePath", 
            KnownPlatforms.All)
        {
        }
    }
}
