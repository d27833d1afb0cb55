using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;

namespace Octopus.Core.Model.Projects;

public static class DeploymentActionContainerExtensionMethods
{
    /// <summary>
    /// A copy of the container, made by its deep cloner.
    /// </summary>
    public static DeploymentActionContainer DeepClone(this DeploymentActionContainer container)
    {
        return DeploymentActionContainerDeepCloner.DeepClone(container);
    }
}
