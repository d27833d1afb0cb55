namespace Octopus.Core.Model.MaintenanceOperations
{
    /// <summary>
    /// Lifecycle of an index rebuild; Completed, Failed and Cancelled are end states.
    /// </summary>
    public enum IndexRebuildState
    {
        /// <summary>
        /// Initial state before Index rebuild is started
        /// </summary>
        NotStarted,

        /// <summary>
        /// Rebuild is in progress
        /// </summary>
        InProgress,

        /// <summary>
        /// Rebuild was completed successfully
        /// </summary>
        Completed,

        /// <summary>
        /// Rebuild failed
        /// </summary>
        Failed,

        /// <summary>
        /// Rebuild has ben cancelled by user/client
        /// </summary>
        Cancelled,
    }
}
