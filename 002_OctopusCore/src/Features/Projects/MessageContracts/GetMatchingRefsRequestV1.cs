/*
 * Paged request for a project's Git references that match a set of rule patterns, answered by
 * GetMatchingRefsResponseV1. Unlike the other paged requests here, paging is mandatory, and the
 * constructor takes skip and take.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Projects.MessageContracts;

[MessageContract]
public class GetMatchingRefsRequestV1 : IRequest<GetMatchingRefsRequestV1, GetMatchingRefsResponseV1>, IPaginationRequest, ISpaceScoped
{
    protected GetMatchingRefsRequestV1()
    {
        
    }
    
    public GetMatchingRefsRequestV1(SpaceId spaceId, ProjectId projectId, GitRefRulePattern[] patterns, int skip, int take)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
        Patterns = patterns;
        Skip = skip;
        Take = take;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = default!;
    
    [Required]
    public ProjectId ProjectId { get; set; } = default!;
    
    [Required]
    public GitRefRulePattern[] Patterns { get; set; } = null!;
    
    [PaginationSkipValidator]
    [PaginationSkipDescription]
    [Required]
    public int Skip { get; set; }
    
    [PaginationTakeValidator]
    [PaginationTakeDescription]
    [Required]
    public int Take { get; set; }
}
