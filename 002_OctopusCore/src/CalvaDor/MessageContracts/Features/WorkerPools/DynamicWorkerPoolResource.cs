using Octopus.Core.Resources;

namespace CalvaDor.MessageContracts.Features.WorkerPools;

/// <summary>
/// A worker pool whose workers are leased on demand, all of one worker type; workers cannot be
/// added to it.
/// </summary>
public class DynamicWorkerPoolResource : WorkerPoolResource
{
    public WorkerPoolType WorkerPoolType { get; set; } = WorkerPoolType.DynamicWorkerPool;

    public string Slug { get; set; } = string.Empty;

    public string WorkerType { get; set; } = string.Empty;
}
