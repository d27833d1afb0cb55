/*
 * Request for the list of project import files in one space, answered by
 * GetProjectsImportFilesListResponse; the space is its only input.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Projects.MessageContracts;

[MessageContract]
public class GetProjectsImportFilesListRequest : IRequest<GetProjectsImportFilesListRequest, GetProjectsImportFilesListResponse>, ISpaceScoped
{
    protected GetProjectsImportFilesListRequest()
    {
    }

    public GetProjectsImportFilesListRequest(SpaceId spaceId)
    {
        SpaceId = spaceId;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = null!;
}
