/*
 * Swaps the built-in feed's resource for a reduced NuGet-shaped resource when the caller is judged
 * to be a legacy client.
 */
using Octopus.Core.Model.Feeds;
using Octopus.Core.Resources;
using Octopus.Core.Spaces;
using CalvaDor.MessageContracts.Features.Feeds;
using Octopus.Versioning.Semver;

namespace Octopus.Core.Features.Feeds;

public static class FeedReMapperExtensionMethods
{
    public static FeedResource Remap(this FeedResource resource, SemanticVersion? callerOctopusClientVersion,
        SpacePartitionsDefinition spacePartitionsDefinition)
    {
        if (!ShouldReturnLegacyNuGetFeedResource())
        {
            return resource;
        }

        return new NuGetFeedResource
        {
            Id = resource.Id,
            Name = resource.Name,
            FeedUri = "octopus://",
            Links = resource.Links
        };

        bool ShouldReturnLegacyNuGetFeedResource()
        {
            // Feeds other than the built-in one are always returned unchanged.
            if (resource.Id != Feed.BuiltIn.Value)
            {
                return false;
            }

            //If `callerOctopusClientVersion` is empty, check the space
            if (callerOctopusClientVersion != null)
            {
                // A known client version decides alone: 4.2.0 gets the legacy resource, while
                // 5.1.0 keeps the original resource even in the default space.
                return callerOctopusClientVersion.Version < new SemanticVersion("5.0.0").Version;
            }

            // With no client version, only requests for the default space get the legacy form.
            return spacePartitionsDefinition.SpaceSelection == SpaceSelection.DefaultSpace;
        }
    }
}
