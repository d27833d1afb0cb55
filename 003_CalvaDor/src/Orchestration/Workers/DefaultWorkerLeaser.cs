/*
 * Wraps a WorkerLeaser for one worker pool and adds a single check: whether the pool has any
 * enabled workers at all. If it has none, TryLeaseWorker returns no lease and no worker instead of
 * asking the wrapped leaser. The check runs in its own unit of work through an AsyncLazy built in
 * the constructor. Exclusive leases, discharges and the Pool property pass straight through to the
 * wrapped leaser.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Machines;
using Octopus.Core.Features.Machines.Workers;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.Workers;
using Octopus.Core.Model.WorkerPools;
using Octopus.Core.Persistence;
using Octopus.Core.Tasks;
using Octopus.Diagnostics;

namespace CalvaDor.Orchestration.Workers
{
    public class DefaultWorkerLeaser : IWorkerLeaser
    {
        /// <summary>
        /// Does the actual leasing; every member except WouldLeaseBuiltInWorker ends up delegating
        /// to it.
        /// </summary>
        private readonly WorkerLeaser myLeaser;

        /// <summary>
        /// Holds the result of the enabled-worker query for this pool; true means the pool has no
        /// enabled worker.
        /// </summary>
        private readonly AsyncLazy<bool> wouldLeaseBuiltInWorker;

        public DefaultWorkerLeaser(WorkerPool pool, IUnitOfWorkExecutor unitOfWorkExecutor, RetryWorkerLeasingIfHealthyWorkersExistFeatureToggle retryWorkerLeasingIfHealthyWorkersExistFeatureToggle)
        {
            myLeaser = new WorkerLeaser(pool, unitOfWorkExecutor, retryWorkerLeasingIfHealthyWorkersExistFeatureToggle);

            // The query runs inside unitOfWorkExecutor with the worker document store, using the
            // AsyncLazy's token rather than a caller's token.
            wouldLeaseBuiltInWorker = new AsyncLazy<bool>(async ct => await unitOfWorkExecutor.Execute<IDocumentStore<Worker, string>, bool>(async (workerDocumentStore, a) => {
                var hasAnyWorkers = await workerDocumentStore.Query()
                    .FilterByEnabled()
                    .FilterByPool(pool)
                    .AnyAsync(a);

                // Inverted on purpose: an empty query gives true. For example, a pool whose only
                // worker is disabled has no match after FilterByEnabled, so the result is true.
                return !hasAnyWorkers;
            }, ct, nameof(DefaultWorkerLeaser)));
        }

        public async Task<bool> WouldLeaseBuiltInWorker(CancellationToken ct)
        {
            return await wouldLeaseBuiltInWorker.Value(ct);
        }

        public WorkerPool Pool => myLeaser.Pool;

        public async Task<(WorkerTaskLease lease, Worker worker)> TryLeaseWorker(string taskId, ILog taskLog, CancellationToken cancellationToken)
        {
            // With no enabled worker in the pool, the wrapped leaser is never called and the pair
            // (null, null) comes back.
            if (await WouldLeaseBuiltInWorker(cancellationToken))
            {
                return (null, null);
            }

            return await myLeaser.TryLeaseWorker(taskId, taskLog, cancellationToken);
        }

        public async Task<WorkerTaskLease> TakeExclusiveLease(Worker worker, string taskId, ILog taskLog, CancellationToken cancellationToken)
        {
            return await myLeaser.TakeExclusiveLease(worker, taskId, taskLog, cancellationToken);
        }

        public async Task Discharge(string workerTaskLeaseId, string workerId, ILog taskLog, CancellationToken cancellationToken)
        {
            await myLeaser.Discharge(workerTaskLeaseId, workerId, taskLog, cancellationToken);
        }

        public delegate DefaultWorkerLeaser Factory(WorkerPool pool);
    }
}
