/*
 * Turns an action's container details into the Kubernetes image configuration, carrying the feed's
 * acquisition URI and credentials alongside the image name. Null details give null.
 */
using Octopus.Core.ExecutionsV2.Feeds;
using Octopus.Core.Model.Docker;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionContainers;
using Octopus.Tentacle.Client.Scripts.Models;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionContainers;

public static class ActionContainerDetailsExtensionMethods
{
    public static KubernetesImageConfiguration? GetKubernetesImageConfiguration(this ActionContainerDetails? actionContainerDetails)
    {
        if (actionContainerDetails is null)
        {
            return null;
        }

        var feedUri = actionContainerDetails.Feed?.FeedUriForAcquisition;
        var image = actionContainerDetails.Image;

        image = StripProtocolFromImageName(image);

        // Only Docker feeds rewrite the image: the name is split into a registry part and an
        // image-with-tag part, then rebuilt fully qualified against that feed. Other feed types
        // keep the stripped name.
        if (actionContainerDetails.Feed is ExecutionsDockerFeed dockerFeed)
        {
            var (registry, imageAndTag) = DeploymentActionContainerUtil.SplitImageNameParts(image);

            image = DockerImageNaming.GetFullyQualifiedImageName(dockerFeed, registry, imageAndTag);
        }

        // The feed URI, username and password all stay null when there is no feed.
        return new KubernetesImageConfiguration(image, feedUri, actionContainerDetails.Feed?.Username, actionContainerDetails.Feed?.Password?.Value);
    }

    static string StripProtocolFromImageName(string imageName)
    {
        if (imageName.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return imageName["https://".Length..];
        }

        if (imageName.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
        {
            return imageName["http://".Length..];
        }

        return imageName;
    }
}
