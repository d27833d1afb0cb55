using CalvaDor.MessageContracts.Features.WorkerPools;

namespace Octopus.Core.Resources
{
    /// <summary>
    /// A pool of registered workers.
    /// </summary>
    public class StaticWorkerPoolResource : WorkerPoolResource
    {
        public WorkerPoolType WorkerPoolType { get; set; } = WorkerPoolType.StaticWorkerPool;
        public string? Slug { get; set; }
        public bool CanAddWorkers { get; set; }
    }
}
