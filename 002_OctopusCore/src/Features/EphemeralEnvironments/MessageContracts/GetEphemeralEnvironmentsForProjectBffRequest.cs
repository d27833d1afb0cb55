/*
 * Paged query for the ephemeral environments of one project, answered by
 * GetEphemeralEnvironmentsForProjectBffResponse. The constructor sets only space, project and
 * paging, while Status and Name are optional and assigned afterwards.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using System.ComponentModel.DataAnnotations;

namespace Octopus.Core.Features.EphemeralEnvironments.MessageContracts;

[MessageContract]
public class GetEphemeralEnvironmentsForProjectBffRequest : IRequest<GetEphemeralEnvironmentsForProjectBffRequest, GetEphemeralEnvironmentsForProjectBffResponse>, IPaginationRequest
{
    [Optional]
    public string[] Status { get; set; } = [];

    protected GetEphemeralEnvironmentsForProjectBffRequest() { }

    public GetEphemeralEnvironmentsForProjectBffRequest(SpaceId spaceId, ProjectId projectId, int skip, int take)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
        Skip = skip;
        Take = take;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = null!;

    [Required]
    public ProjectId ProjectId { get; set; } = null!;

    /// <summary>
    /// Skip and Take implement IPaginationRequest, and their range rules come from the pagination
    /// validator attributes rather than from this class.
    /// </summary>
    [PaginationSkipValidator]
    [PaginationSkipDescription]
    [Required]
    public int Skip { get; set; }

    [PaginationTakeValidator]
    [PaginationTakeDescription]
    [Required]
    public int Take { get; set; }

    [Optional]
    public string? Name { get; set; }
}
