using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;
using CalvaDor.MessageContracts.Features.Feeds;
using Newtonsoft.Json;
using Octopus.Variables.Special;

namespace CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;

/// <summary>
/// The container an action (or a target's health check) runs in: an image from a feed, or an image
/// built from a Git repository or from an inline Dockerfile.
/// </summary>
public class DeploymentActionContainer
{
    public string? Image { get; set; }

    /// <summary>
    /// Stored under its older name, FeedId.
    /// </summary>
    [JsonProperty("FeedId")]
    public FeedIdOrName? FeedIdOrName { get; set; }

    public string? GitUrl { get; set; }

    public string? Dockerfile { get; set; }

    /// <summary>
    /// An image counts only with a feed to take it from; a Git URL or a Dockerfile counts on its own.
    /// </summary>
    public bool IsConfigured()
    {
        return (!string.IsNullOrEmpty(Image) && FeedIdOrName != null) || !string.IsNullOrEmpty(GitUrl) ||
               !string.IsNullOrEmpty(Dockerfile);
    }

    /// <summary>
    /// The way the container is run, for usage figures: an image wins over a Git URL, which wins over a
    /// Dockerfile. Throws when none is set, so ask <see cref="IsConfigured"/> first.
    /// </summary>
    public string GetContainerExecutionOption()
    {
        if (!string.IsNullOrWhiteSpace(Image))
            return "RunInsideContainerOnWorker";

        if (!string.IsNullOrWhiteSpace(GitUrl))
            return "RunContainerFromGitUrlOnWorker";

        if (!string.IsNullOrWhiteSpace(Dockerfile))
            return "RunContainerFromInlineSourceOnWorker";

        throw new InvalidOperationException("The container has no image, Git URL or Dockerfile.");
    }

    /// <summary>
    /// All four container variables, with null values for the parts that are not set.
    /// </summary>
    public IEnumerable<Variable> ContributeVariables()
    {
        yield return new Variable(SpecialVariables.Action.Container.Image, Image);
        yield return new Variable(SpecialVariables.Action.Container.Feed, FeedIdOrName?.ToString());
        yield return new Variable(SpecialVariables.Action.Container.GitUrl, GitUrl);
        yield return new Variable(SpecialVariables.Action.Container.Dockerfile, Dockerfile);
    }
}
