/*
 * Lists dynamic worker states, from provisioning through trust configuration and lease to queued
 * deletion and deleting.
 */
namespace CalvaDor.Orchestration.Workers.Dynamic.ServiceContracts
{
    public enum WorkerState
    {
        Provisioning,
        Provisioned,
        ConfiguringTrust,
        Leased,
        QueuedToDelete,
        Deleting
    }
}
