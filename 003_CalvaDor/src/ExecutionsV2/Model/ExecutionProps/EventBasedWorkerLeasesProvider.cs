/*
 * Supplies worker leases for the event-based pipeline by returning the leases already held in
 * state, unchanged. It throws InvalidOperationException when those leases are null, and fetches
 * nothing.
 */
using CalvaDor.ExecutionsV2.Model.WorkerLeasing;

namespace CalvaDor.ExecutionsV2.Model.ExecutionProps;

public class EventBasedWorkerLeasesProvider : IWorkerLeasesProvider
{
    public async Task<IWorkerLeases> GetWorkerLeases(
        IWorkerLeases workerLeasesFromState,
        CancellationToken cancellationToken
    )
    {
        await Task.CompletedTask;
        if (workerLeasesFromState == null)
            throw new InvalidOperationException("Worker leases must not be null in the event-based pipeline.");

        return workerLeasesFromState;
    }
}
