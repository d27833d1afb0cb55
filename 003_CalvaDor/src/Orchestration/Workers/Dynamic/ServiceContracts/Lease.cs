using System;

namespace CalvaDor.Orchestration.Workers.Dynamic.ServiceContracts
{
    /// <summary>
    /// One lease of a dynamic worker for a task.
    /// </summary>
    public class Lease
    {
        /// <summary>
        /// The id of the lease record.
        /// </summary>
        public string Id { get; set; }
        /// <summary>
        /// The allocated worker.
        /// </summary>
        public string WorkerId { get; set; }
        /// <summary>
        /// When it was taken out.
        /// </summary>
        public DateTime TakenAt { get; set; }
        /// <summary>
        /// Who to contact to say it's complete.
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// What it's being leased for.
        /// </summary>
        public string TaskId { get; set; }
        /// <summary>
        /// Sent with the lease to identify the server instance.
        /// </summary>
        public string OctopusId { get; set; }
        /// <summary>
        /// For concurrent access, keeps track of how many times the worker has been used.
        /// </summary>
        public int ConcurrentUseCount { get; set; }
        /// <summary>
        /// When the lease was last modified.
        /// </summary>
        public DateTime LastModified { get; set; }
        /// <summary>
        /// Workers can be used by more than one pool. This identifies the pool that created the lease when it was taken out.
        /// </summary>
        public string PoolId { get; set; }
        /// <summary>
        /// Exclusive/Accessive leases.
        /// </summary>
        public bool Exclusive { get; set; }
        /// <summary>
        /// When the server configured the dynamic worker's trust, so that the task can use it.
        /// </summary>
        public DateTime? WorkerTrustConfiguredAt { get; set; }
    }
}
