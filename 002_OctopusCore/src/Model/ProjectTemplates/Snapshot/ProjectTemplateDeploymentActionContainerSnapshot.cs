/*
 * Holds a copy of a deployment action's container settings: an image with its feed, a Git URL, or
 * an inline Dockerfile. Create copies the four values from a live DeploymentActionContainer.
 * IsConfigured and GetContainerExecutionOption read them to decide whether and how the action runs
 * in a container. ContributeVariables turns them into action variables.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;
using CalvaDor.MessageContracts.Features.Feeds;
using Octopus.Variables;

namespace Octopus.Core.Model.ProjectTemplates.Snapshot;

[GenerateIEquatable]
[GenerateIDeepCloneable]
public partial class ProjectTemplateDeploymentActionContainerSnapshot
{
    public const string DefaultTag = "latest";

    public string Image { get; protected init; }
    [JsonProperty("FeedId")] public FeedIdOrName FeedIdOrName { get; protected init; }
    public string GitUrl { get; protected init; }
    public string Dockerfile { get; protected init; }

    /// <summary>
    /// An image counts only when a feed is also set. A Git URL or a Dockerfile counts on its own,
    /// so Image "x" with a null feed and nothing else is not configured.
    /// </summary>
    public bool IsConfigured()
    {
        return (!string.IsNullOrEmpty(Image) && FeedIdOrName != null) || !string.IsNullOrEmpty(GitUrl) ||
               !string.IsNullOrEmpty(Dockerfile);
    }

    /// <summary>
    /// Image wins over GitUrl, and GitUrl wins over Dockerfile. For example, a blank Image and a
    /// set GitUrl give the Git URL option. Here values that are only whitespace count as unset, and
    /// it throws when all three are blank.
    /// </summary>
    public string GetContainerExecutionOption()
    {
        if (!string.IsNullOrWhiteSpace(Image))
        {
            return "RunInsideContainerOnWorker";
        }

        if (!string.IsNullOrWhiteSpace(GitUrl))
        {
            return "RunContainerFromGitUrlOnWorker";
        }

        if (!string.IsNullOrWhiteSpace(Dockerfile))
        {
            return "RunContainerFromInlineSourceOnWorker";
        }

        throw new Exception();
    }

    /// <summary>
    /// Always yields all four variables, even for unset fields, so a missing feed, Git URL or
    /// Dockerfile becomes a variable with a null value.
    /// </summary>
    public IEnumerable<Variable> ContributeVariables()
    {
        yield return new Variable(KnownVariables.Action.Container.Image, Image);
        yield return new Variable(KnownVariables.Action.Container.Feed, FeedIdOrName?.ToString());
        yield return new Variable(KnownVariables.Action.Container.GitUrl, GitUrl?.ToString());
        yield return new Variable(KnownVariables.Action.Container.Dockerfile, Dockerfile?.ToString());
    }

    public static ProjectTemplateDeploymentActionContainerSnapshot Create(
        DeploymentActionContainer container)
    {
        return new ProjectTemplateDeploymentActionContainerSnapshot
        {
            Image = container.Image,
            FeedIdOrName = container.FeedIdOrName,
            GitUrl = container.GitUrl,
            Dockerfile = container.Dockerfile,
        };
    }

    public ProjectTemplateDeploymentActionContainerSnapshot()
    {
    }

    protected ProjectTemplateDeploymentActionContainerSnapshot(
        ProjectTemplateDeploymentActionContainerSnapshot source)
    {
        Image = source.Image;
        FeedIdOrName = source.FeedIdOrName;
        GitUrl = source.GitUrl;
        Dockerfile = source.Dockerfile;
    }
}
