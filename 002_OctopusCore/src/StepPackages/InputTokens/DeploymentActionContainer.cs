using Newtonsoft.Json;

namespace Octopus.Core.StepPackages.InputTokens;

/// <summary>
/// What a container image reference in step inputs becomes before the step runs: the image name from
/// the inputs with the version and feed taken from the package information of its reference id.
/// (The action's own container, with image, feed, Git URL and Dockerfile, is
/// CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints.DeploymentActionContainer.)
/// </summary>
public class DeploymentActionContainer
{
    public DeploymentActionContainer(string imageName, string? version, ActionContainerFeedToken feed)
    {
        ImageName = imageName;
        Version = version;
        Feed = feed;
    }

    [JsonProperty("imageName")]
    public string ImageName { get; }

    [JsonProperty("version")]
    public string? Version { get; }

    [JsonProperty("feed")]
    public ActionContainerFeedToken Feed { get; }
}
