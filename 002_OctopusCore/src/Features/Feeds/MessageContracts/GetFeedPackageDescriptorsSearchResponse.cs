/*
 * Answers a GetFeedPackageDescriptorsSearchRequest with package descriptions wrapped in a
 * ResourceCollection of PackageDescriptionResource; the public constructor is the way to build it
 * with that collection set.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources.Feeds;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Feeds.MessageContracts;

[MessageContract]
public class GetFeedPackageDescriptorsSearchResponse
{
    protected GetFeedPackageDescriptorsSearchResponse()
    {
    }

    public GetFeedPackageDescriptorsSearchResponse(ResourceCollection<PackageDescriptionResource> packageDescriptions)
    {
        PackageDescriptions = packageDescriptions;
    }

    [Required]
    public ResourceCollection<PackageDescriptionResource> PackageDescriptions { get; set; }
}
