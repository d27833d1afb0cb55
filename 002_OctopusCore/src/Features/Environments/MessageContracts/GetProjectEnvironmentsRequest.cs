/*
 * Asks for one page of the environments tied to a project in a space, returned as a
 * PaginatedCollection of BaseEnvironmentV2Resource. The results can be narrowed by the optional
 * Type and PartialName.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Environments.MessageContracts;

[MessageContract]
public class GetProjectEnvironmentsRequest : IRequest<GetProjectEnvironmentsRequest,
    PaginatedCollection<BaseEnvironmentV2Resource>>, ISpaceScoped, IPaginationRequest
{
    protected GetProjectEnvironmentsRequest()
    {
    }
    
    /// <summary>
    /// This constructor does no checking of its own; any rules on Skip and Take sit in the
    /// pagination attributes on those properties.
    /// </summary>
    public GetProjectEnvironmentsRequest(SpaceId spaceId, ProjectId projectId, int skip, int take)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
        Skip = skip;
        Take = take;
    }

    [Required]
    public SpaceId SpaceId { get; set; }

    [Required]
    public ProjectId ProjectId { get; set; }
    
    [Optional]
    public EnvironmentType[]? Type { get; set; }
    
    [Optional]
    public string? PartialName { get; set; }

    /// <summary>
    /// Skip is the number of items passed over and Take is the page size, so Skip 20 with Take 10
    /// asks for items 21 to 30.
    /// </summary>
    [PaginationSkipValidator]
    [PaginationSkipDescription]
    [Required]
    public int Skip { get; set; }
    
    [PaginationTakeValidator]
    [PaginationTakeDescription]
    [Required]
    public int Take { get; set; }
}
