using Newtonsoft.Json;

namespace Octopus.Core.StepPackages.InputTokens;

/// <summary>
/// The feed of a container image reference in step inputs, as the step sees it: the registry the
/// image is pulled from, taken from the package information of the reference (null when unknown).
/// </summary>
public class ActionContainerFeedToken
{
    public ActionContainerFeedToken(string? registry)
    {
        Registry = registry;
    }

    [JsonProperty("registry")]
    public string? Registry { get; }
}
