using CalvaDor.MessageContracts.Features.WorkerPools;

namespace Octopus.Core.Resources
{
    /// <summary>
    /// A pool whose workers are provided on demand, of the given worker type.
    /// </summary>
    public class DynamicWorkerPoolResource : WorkerPoolResource
    {
        public WorkerPoolType WorkerPoolType { get; set; } = WorkerPoolType.DynamicWorkerPool;
        public string? Slug { get; set; }
        public string WorkerType { get; set; } = string.Empty;
    }
}
