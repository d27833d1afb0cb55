using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.BuildInformation;

/// <summary>
/// The page of build information found, with the paging links.
/// </summary>
[MessageContract]
public class GetAllBuildInformationResponse
{
    protected GetAllBuildInformationResponse()
    {
    }

    public GetAllBuildInformationResponse(ResourceCollection<OctopusPackageVersionBuildInformationMappedResource> resources)
    {
        Resources = resources;
    }

    [Required]
    public ResourceCollection<OctopusPackageVersionBuildInformationMappedResource> Resources { get; set; } = default!;
}
