using Octopus.Core.Resources;

namespace CalvaDor.MessageContracts.Features.WorkerPools;

/// <summary>
/// A worker pool whose workers are added to it one by one.
/// </summary>
public class StaticWorkerPoolResource : WorkerPoolResource
{
    public WorkerPoolType WorkerPoolType { get; set; } = WorkerPoolType.StaticWorkerPool;

    public string Slug { get; set; } = string.Empty;

    public bool CanAddWorkers { get; set; }
}
