namespace Octopus.Core.Resources
{
    /// <summary>
    /// A pool of workers registered by hand.
    /// </summary>
    public class StaticWorkerPoolResource : WorkerPoolResource
    {
        public bool CanAddWorkers { get; set; }
    }
}
