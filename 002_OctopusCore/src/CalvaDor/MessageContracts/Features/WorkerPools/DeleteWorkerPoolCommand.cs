/*
 * Pairs a space-scoped command to delete a worker pool with an empty response. The command carries
 * the space id together with the pool id.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.MessageContracts.Features.WorkerPools;

/// <summary>
/// Deletes one worker pool of a space.
/// </summary>
[MessageContract]
public class DeleteWorkerPoolCommand : ICommand<DeleteWorkerPoolCommand, DeleteWorkerPoolResponse>, ISpaceScoped
{
    protected DeleteWorkerPoolCommand()
    {
    }

    /// <summary>
    /// The space id comes first and then the pool id, which is the reverse of the tenant commands'
    /// order.
    /// </summary>
    public DeleteWorkerPoolCommand(SpaceId spaceId, WorkerPoolId id)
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
public class DeleteWorkerPoolResponse
{
}
