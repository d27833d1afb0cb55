using Octopus.Data.Model.Cloning;

namespace CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;

/// <summary>
/// Clones a container: its parts are strings and an immutable feed id or name, so copying them is a
/// deep clone. A host marks its own subclass as the default cloner.
/// </summary>
public class DeploymentActionContainerDeepCloner : IDeepCloner<DeploymentActionContainer>
{
    public static DeploymentActionContainer DeepClone(DeploymentActionContainer input)
    {
        if (input is null)
            return null!;

        return new DeploymentActionContainer
        {
            Image = input.Image,
            FeedIdOrName = input.FeedIdOrName,
            GitUrl = input.GitUrl,
            Dockerfile = input.Dockerfile
        };
    }
}
