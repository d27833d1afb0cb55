using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Core.Resources;

namespace CalvaDor.MessageContracts.Features.WorkerPools;

/// <summary>
/// Creates a worker pool in a space: a static pool, or a dynamic pool of the worker type given. A
/// missing slug is derived from the name.
/// </summary>
[MessageContract]
public class CreateWorkerPoolCommand : ICommand<CreateWorkerPoolCommand, CreateWorkerPoolResponse>, ISpaceScoped
{
    protected CreateWorkerPoolCommand()
    {
    }

    public CreateWorkerPoolCommand(SpaceId spaceId, string name, WorkerPoolType workerPoolType)
    {
        SpaceId = spaceId;
        Name = name;
        WorkerPoolType = workerPoolType;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = default!;

    [Required]
    public string Name { get; set; } = default!;

    [Required]
    public WorkerPoolType WorkerPoolType { get; set; }

    [Optional]
    public string? Slug { get; set; }

    [Optional]
    public string? Description { get; set; }

    [Optional]
    public bool IsDefault { get; set; }

    [Optional]
    public int SortOrder { get; set; }

    [Optional]
    public string? WorkerType { get; set; }
}

[MessageContract]
public class CreateWorkerPoolResponse
{
    public CreateWorkerPoolResponse(WorkerPoolResource workerPool)
    {
        WorkerPool = workerPool;
    }

    [Required]
    public WorkerPoolResource WorkerPool { get; set; }
}
