/*
 * A plain data shape for a worker type, in which both the id and the description may be null.
 */
namespace Octopus.Core.DynamicWorkerPool.ServiceContracts
{
    public class WorkerType
    {
        public string? Id { get; set; }
        public string? Description { get; set; }
    }
}
