using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.MessageContracts.Features.Projects.DeploymentProcesses;

/// <summary>
/// Lists a page of the deployment processes of a space, or only those with the ids given.
/// </summary>
[MessageContract]
public class GetAllDeploymentProcessesRequest : IRequest<GetAllDeploymentProcessesRequest, GetAllDeploymentProcessesResponse>, IOptionalPaginationRequest, ISpaceScoped
{
    protected GetAllDeploymentProcessesRequest()
    {
    }

    public GetAllDeploymentProcessesRequest(SpaceId spaceId)
    {
        SpaceId = spaceId;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = default!;

    [Optional]
    public string[]? Ids { get; set; }

    [PaginationSkipValidator]
    [PaginationSkipDescription]
    [Optional]
    public int? Skip { get; set; }

    [PaginationTakeValidator]
    [PaginationTakeDescription]
    [Optional]
    public int? Take { get; set; }
}
