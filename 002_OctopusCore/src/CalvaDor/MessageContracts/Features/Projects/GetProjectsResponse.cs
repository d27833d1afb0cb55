/*
 * Returns projects as a ResourceCollection built from a plain array and presented as one complete
 * page.
 */
using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.Projects;

/// <summary>
/// The projects found.
/// </summary>
[MessageContract]
public class GetProjectsResponse
{
    protected GetProjectsResponse()
    {
    }

    public GetProjectsResponse(ProjectResource[] resources)
    {
        // Both counts come from the array, so 3 projects give ItemsPerPage 3 and TotalResults 3;
        // the collection gets a new, empty LinkCollection, and a null array fails when its Length
        // is read.
        Projects = new ResourceCollection<ProjectResource>(resources, new LinkCollection())
        {
            ItemsPerPage = resources.Length,
            TotalResults = resources.Length
        };
    }

    [Required]
    public ResourceCollection<ProjectResource> Projects { get; set; } = null!;
}
