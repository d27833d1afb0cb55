/*
 * Builds an action's container details from its scoped variables: the image, the options string,
 * and a feed looked up by id or name through the feed read model. The image comes from the
 * container image variable, or from a generated name when only a Git URL or Dockerfile is set.
 * That image can then be replaced by a per-registry package image variable.
 */
using Octopus.Core.ExecutionsV2.Feeds;
using CalvaDor.ExecutionsV2.Model.Feeds;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;
using CalvaDor.MessageContracts.Features.Feeds;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionContainers;

public class ActionContainerDetailsService : IActionContainerDetailsService
{
    readonly IFeedReadModel feedReadModel;

    public ActionContainerDetailsService(IFeedReadModel feedReadModel)
    {
        this.feedReadModel = feedReadModel;
    }

    public async Task<ActionContainerDetails?> ResolveDetailsFromVariables(IActionAndTargetScopedVariables variablesSnapshot, CancellationToken cancellationToken)
    {
        var image = ResolveImage(variablesSnapshot);
        var options = variablesSnapshot.Get(SpecialVariables.Action.Container.Options);
        var feed = await LoadFeedFromVariable(variablesSnapshot, cancellationToken);

        // Without a resolvable image there are no container details, whatever the feed and options
        // variables hold.
        if (image is null)
        {
            return null;
        }

        return new ActionContainerDetails(image, feed)
        {
            Options = options ?? string.Empty
        };
    }

    static string? ResolveImage(IActionAndTargetScopedVariables variablesSnapshot)
    {
        var image = variablesSnapshot.Get(SpecialVariables.Action.Container.Image);
        var gitUrl = variablesSnapshot.Get(SpecialVariables.Action.Container.GitUrl);
        var dockerfile = variablesSnapshot.Get(SpecialVariables.Action.Container.Dockerfile);

        // An empty image with a Git URL or Dockerfile set gets a generated name built from the
        // action id variable with the latest tag. With none of the three set, the method returns
        // null just below.
        if (string.IsNullOrEmpty(image) && (!string.IsNullOrEmpty(gitUrl) || !string.IsNullOrEmpty(dockerfile)))
        {
            var actionId = variablesSnapshot.Get(SpecialVariables.Action.Id);
            image = $"octopus/{actionId}:latest";
        }

        if (string.IsNullOrEmpty(image))
        {
            return null;
        }

        // The registry part selects a package image variable. When that variable is set it wins
        // over the name resolved so far; otherwise that name is returned as it is.
        var (registry, imageAndTag) = DeploymentActionContainerUtil.SplitImageNameParts(image);

        var imageVariablePath = SpecialVariables.Action.Packages.Image(registry);

        return variablesSnapshot.Get(imageVariablePath) ?? image;
    }

    async Task<ExecutionsFeed?> LoadFeedFromVariable(IActionAndTargetScopedVariables variablesSnapshot, CancellationToken cancellationToken)
    {
        // An unset feed variable passes null through to the read model.
        var feedIdOrName = variablesSnapshot.Get(SpecialVariables.Action.Container.Feed)?.ToFeedIdOrName();
        return await feedReadModel.GetFeed(feedIdOrName, cancellationToken);
    }
}
