namespace Octopus.Core.Resources
{
    /// <summary>
    /// A pool whose workers are leased on demand, all of one worker type.
    /// </summary>
    public class DynamicWorkerPoolResource : WorkerPoolResource
    {
        public string WorkerType { get; set; }
    }
}
