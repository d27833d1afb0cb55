/*
 * Turns a package description into its API resource. It copies the name, description and package
 * id, and adds a link template for searching that package's versions in the given feed and space.
 */
using Octopus.Core.Packages;
using Octopus.Core.Resources.Feeds;
using Octopus.Core.Routes;
using Octopus.Core.Util;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Feeds.Mapping;

public static class PackageDescriptionExtensionMethods
{
    /// <summary>
    /// LatestVersion is null when the model has none. The search link is resolved from the space's
    /// feed routes with feedId as id and the model's package id.
    /// </summary>
    public static PackageDescriptionResource ToPackageDescriptionResource(this PackageDescription model, SpaceId spaceId, string feedId)
        => new PackageDescriptionResource
        {
            Name = model.Name,
            Description = model.Description,
            Id = model.PackageId,
            LatestVersion = model.LatestVersion?.OriginalString,
            Links = new CalvaDor.MessageContracts.LinkCollection().Add(
                "SearchPackageVersionsTemplate",
                UrlTemplate.Resolve(
                    Route.Api.ForSpace(spaceId).Feeds.SearchPackageVersionsWithPackageId,
                    new { id = feedId, packageId = model.PackageId },
                    true))
        };
}
