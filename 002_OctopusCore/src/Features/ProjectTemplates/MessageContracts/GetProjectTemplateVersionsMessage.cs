/*
 * Defines a paged, system-scoped request for the versions of a project template, selected by
 * string slug, and a response that returns one page as a ProjectTemplateVersionResource array.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources.ProjectTemplates;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ProjectTemplates.MessageContracts;

[MessageContract]
public class GetProjectTemplateVersionsRequest : IRequest<GetProjectTemplateVersionsRequest, GetProjectTemplateVersionsResponse>, IPaginationRequest, ISystemScoped
{
    protected GetProjectTemplateVersionsRequest()
    {
    }

    public GetProjectTemplateVersionsRequest(string slug, int skip, int take)
    {
        Slug = slug;
        Skip = skip;
        Take = take;
    }

    [Required]
    public string Slug { get; set; }

    /// <summary>
    /// Skip and Take are plain required ints here, unlike the nullable pair in the project template
    /// list request, and their allowed ranges come from the pagination validator attributes. For
    /// example, Skip 20 and Take 10 cover the 21st through 30th versions.
    /// </summary>
    [Required]
    [PaginationSkipDescription]
    [PaginationSkipValidator]
    public int Skip { get; set; }

    [Required]
    [PaginationTakeDescription]
    [PaginationTakeValidator]
    public int Take { get; set; }
}

[MessageContract]
public class GetProjectTemplateVersionsResponse
{
    protected GetProjectTemplateVersionsResponse()
    {
    }

    public GetProjectTemplateVersionsResponse(ProjectTemplateVersionResource[] projectTemplateVersions)
    {
        ProjectTemplateVersions = projectTemplateVersions;
    }

    [Required]
    public ProjectTemplateVersionResource[] ProjectTemplateVersions { get; set; }
}
