/*
 * Request for a page of runbook processes with both a space and a project required. Skip and Take
 * are optional and carry the same pagination validators as the space-wide list request.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.RunbookProcesses.MessageContracts;

[MessageContract]
public class GetRunbookProcessesWithProjectIdRequest : IRequest<GetRunbookProcessesWithProjectIdRequest, GetRunbookProcessesWithProjectIdResponse>, IOptionalPaginationRequest, ISpaceScoped
{
    protected GetRunbookProcessesWithProjectIdRequest() { }

    public GetRunbookProcessesWithProjectIdRequest(SpaceId spaceId, ProjectId projectId)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
    }

    [Required]
    public SpaceId SpaceId { get; set; }

    /// <summary>
    /// Its handler forwards only space and paging values, so this value is not passed into the
    /// inner list request.
    /// </summary>
    [Required]
    public ProjectId ProjectId { get; set; }

    [Optional]
    [PaginationSkipValidator, PaginationSkipDescription]
    public int? Skip { get; set; }

    [Optional]
    [PaginationTakeValidator, PaginationTakeDescription]
    public int? Take { get; set; }
}
