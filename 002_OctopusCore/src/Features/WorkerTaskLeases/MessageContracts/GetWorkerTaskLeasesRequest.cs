/*
 * Describes a paged, space-scoped query for worker task leases. The lease handler passes Skip and
 * Take to the ordered store query and reuses them, with SpaceId, to build the link on the
 * paginated collection it returns.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.WorkerTaskLeases.MessageContracts;

[MessageContract]
public class GetWorkerTaskLeasesRequest : IRequest<GetWorkerTaskLeasesRequest, GetWorkerTaskLeasesResponse>, IPaginationRequest, ISpaceScoped
{
    protected GetWorkerTaskLeasesRequest()
    {
    }

    public GetWorkerTaskLeasesRequest(SpaceId spaceId, int skip, int take)
    {
        SpaceId = spaceId;
        Skip = skip;
        Take = take;
    }

    [Required]
    public SpaceId SpaceId { get; set; }

    [PaginationSkipValidator]
    [PaginationSkipDescription]
    [Required]
    public int Skip { get; set; }

    [PaginationTakeValidator]
    [PaginationTakeDescription]
    [Required]
    public int Take { get; set; }
}
