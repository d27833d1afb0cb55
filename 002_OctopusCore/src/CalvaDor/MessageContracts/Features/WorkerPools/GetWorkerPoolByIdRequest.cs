/*
 * Pairs a space-scoped request for one worker pool with the response that wraps the pool's
 * resource. The request's interface names that response type.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Core.Resources;

namespace CalvaDor.MessageContracts.Features.WorkerPools;

/// <summary>
/// Gets one worker pool of a space by its id.
/// </summary>
[MessageContract]
public class GetWorkerPoolByIdRequest : IRequest<GetWorkerPoolByIdRequest, GetWorkerPoolByIdResponse>, ISpaceScoped
{
    protected GetWorkerPoolByIdRequest()
    {
    }

    /// <summary>
    /// The space id comes first and then the pool id.
    /// </summary>
    public GetWorkerPoolByIdRequest(SpaceId spaceId, WorkerPoolId id)
    {
        SpaceId = spaceId;
        Id = id;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = default!;

    [Required]
    public WorkerPoolId Id { get; set; } = default!;
}

[MessageContract]
public class GetWorkerPoolByIdResponse
{
    /// <summary>
    /// The response has no parameterless constructor, so the pool resource must be given when it is
    /// built.
    /// </summary>
    public GetWorkerPoolByIdResponse(WorkerPoolResource workerPool)
    {
        WorkerPool = workerPool;
    }

    [Required]
    public WorkerPoolResource WorkerPool { get; set; }
}
