/*
 * Answers a GetFeedPackageVersionsRequest with the matching package versions in a
 * ResourceCollection of PackageVersionResource, supplied through the public constructor.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources.Feeds;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Feeds.MessageContracts;

[MessageContract]
public class GetFeedPackageVersionsResponse
{
    protected GetFeedPackageVersionsResponse()
    {
    }

    public GetFeedPackageVersionsResponse(ResourceCollection<PackageVersionResource> packageVersions)
    {
        PackageVersions = packageVersions;
    }

    [Required]
    public ResourceCollection<PackageVersionResource> PackageVersions { get; set; }
}
