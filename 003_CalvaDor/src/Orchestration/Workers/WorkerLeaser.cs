/*
 * Leases workers from one worker pool for a task, takes exclusive leases on chosen workers and
 * releases leases when done. Each operation runs its store access inside a named unit of work from
 * the executor. When the feature toggle is on, a failed lease is retried only when the failure
 * message says the pool has healthy workers that are all leased exclusively. Releasing retries any
 * error and never lets a failure reach the caller, only logging it.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Machines.Workers;
using Octopus.Core.Model.WorkerPools;
using Octopus.Core.Persistence;
using Octopus.Diagnostics;
using Octopus.Shared;
using Polly;

namespace CalvaDor.Orchestration.Workers
{
    public partial class WorkerLeaser : IWorkerLeaser
    {
        readonly IUnitOfWorkExecutor unitOfWorkExecutor;
        readonly RetryWorkerLeasingIfHealthyWorkersExistFeatureToggle retryWorkerLeasingIfHealthyWorkersExistFeatureToggle;
        /// <summary>
        /// Number of retries after the first attempt, so leasing can try up to six times; with the
        /// linear back-off below the waits are 5, 10, 15, 20 and 25 seconds, 75 seconds in all.
        /// </summary>
        const int RetryCount = 5;

        public WorkerLeaser(WorkerPool pool, IUnitOfWorkExecutor unitOfWorkExecutor, RetryWorkerLeasingIfHealthyWorkersExistFeatureToggle retryWorkerLeasingIfHealthyWorkersExistFeatureToggle)
        {
            this.unitOfWorkExecutor = unitOfWorkExecutor;
            this.retryWorkerLeasingIfHealthyWorkersExistFeatureToggle = retryWorkerLeasingIfHealthyWorkersExistFeatureToggle;
            Pool = pool;
        }

        /// <summary>
        /// Matches only failures where healthy workers exist but every one is held exclusively, so
        /// waiting may free one; any other lease failure is not retried.
        /// </summary>
        [GeneratedRegex("Failed to lease a worker\\.\\s+There.*\\d healthy workers? in worker pool.*, but.*leased exclusively.*", RegexOptions.IgnoreCase | RegexOptions.Compiled)]
        private static partial Regex AllHealthyWorkersLeasedRegex();

        /// <summary>
        /// Always reports false without doing any work; the awaited completed task only gives the
        /// async method something to await.
        /// </summary>
        public async Task<bool> WouldLeaseBuiltInWorker(CancellationToken ct)
        {
            await Task.CompletedTask;
            return false;
        }

        public WorkerPool Pool { get; }

        public virtual async Task<(WorkerTaskLease, Worker)> TryLeaseWorker(string taskId, ILog taskLog, CancellationToken cancellationToken)
        {
            WorkerTaskLease lease;
            Worker worker;
            // The toggle is read on every call, so changing it affects the next lease attempt.
            if (retryWorkerLeasingIfHealthyWorkersExistFeatureToggle.IsEnabled)
            {
                (lease, worker) = await LeaseWorkerWithRetry(taskId, taskLog, cancellationToken);
            }
            else
            {
                (lease, worker) = await LeaseWorker(taskId, taskLog, cancellationToken);
            }

            return (lease, worker);
        }

        async Task<(WorkerTaskLease, Worker)> LeaseWorkerWithRetry(string taskId, ILog taskLog, CancellationToken cancellationToken)
        {
            // Exceptions that are not ControlledFailureException, or whose message does not match,
            // propagate at once; once the retries are spent, Polly rethrows the last matching
            // exception.
            return await Policy
                .Handle<ControlledFailureException>(ex => AllHealthyWorkersLeasedRegex().IsMatch(ex.Message))
                .WaitAndRetryAsync(RetryCount,
                    retry => TimeSpan.FromSeconds(5 * retry),
                    (ex, currentDelay, attempt, _) =>
                    {
                        // Logged before each wait, so attempt #1 announces the 5 second delay
                        // before the second try.
                        taskLog.Info($"Leasing a worker from {Pool.Name} attempt #{attempt} faulted. Retrying in {currentDelay}");
                        taskLog.Verbose(ex.PrettyPrint(true));
                    })
                .ExecuteAsync(async () => await LeaseWorker(taskId, taskLog, cancellationToken));
        }

        async Task<(WorkerTaskLease, Worker)> LeaseWorker(string taskId, ILog taskLog, CancellationToken cancellationToken)
        {
            // Each call opens a fresh unit of work with read-only worker access and writable lease
            // access, so every retry also gets a new one.
            return await unitOfWorkExecutor.Execute<IReadOnlyDocumentStore<Worker, string>, IDocumentStore<WorkerTaskLease, string>, (WorkerTaskLease, Worker)>(
                (workerDocumentStore, workerTaskLeaseDocumentStore, ct) => LeaseAvailableWorker(workerDocumentStore, workerTaskLeaseDocumentStore, taskId, taskLog, ct),
                cancellationToken,
                "LeaseWorker");
        }

        public async Task<WorkerTaskLease> TakeExclusiveLease(Worker worker, string taskId, ILog taskLog, CancellationToken cancellationToken)
        {
            return await unitOfWorkExecutor.Execute<IDocumentStore<WorkerTaskLease, string>, WorkerTaskLease>(async (workerTaskLeaseDocumentStore, cts) =>
                {
                    // The id is allocated before the lease is built so the stored lease and the
                    // log line carry the same id.
                    var id = await workerTaskLeaseDocumentStore.AllocateId(cts);
                    var lease = new WorkerTaskLease(id, Pool.SpaceId)
                    {
                        Exclusive = true,
                        TaskId = taskId,
                        WorkerId = worker.Id,
                        PoolId = Pool.Id
                    };
                    // Stored without auditing; the Exclusive flag is set on the lease before it is
                    // added.
                    await workerTaskLeaseDocumentStore.WithoutAuditing(null).Add(lease, cts);
                    taskLog.Verbose($"Took an exclusive lease (lease {lease.Id}) on worker {worker.Name}.");
                    return lease;
                },
                cancellationToken,
                "TakeExclusiveLease");
        }

        public virtual async Task Discharge(string workerTaskLeaseId, string workerId, ILog taskLog, CancellationToken cancellationToken)
        {
            try
            {
                // Three retries after the first try give four attempts, matching the final log
                // message; the waits are 2^retry seconds, that is 2, 4 and 8.
                await Policy
                    .Handle<Exception>()
                    .WaitAndRetryAsync(3,
                        retry => TimeSpan.FromSeconds(Math.Pow(2, retry)),
                        (ex, currentDelay, attempt, _) =>
                        {
                            taskLog.Verbose($"Discharging worker {workerId ?? "unknown worker"} from lease {workerTaskLeaseId ?? "unknown lease"} attempt #{attempt} failed. Retrying in {currentDelay}.");
                            taskLog.Verbose(ex.PrettyPrint(true));
                        })
                    .ExecuteAsync(async () =>
                    {
                        await unitOfWorkExecutor.Execute<IDocumentStore<Worker, string>, IDocumentStore<WorkerTaskLease, string>>(async (workerDocumentStore, workerTaskLeaseDocumentStore, ct) =>
                            {
                                // Worker and lease are loaded in the same unit of work as the
                                // removal, and any exception in it retries the whole unit from the
                                // start.
                                var worker = await workerDocumentStore.GetAsync(workerId, ct);
                                var lease = await workerTaskLeaseDocumentStore.GetAsync(workerTaskLeaseId, ct);
                                await workerTaskLeaseDocumentStore.WithoutAuditing(null).Remove(lease, ct, true);
                                taskLog.Verbose("Released worker " + worker.Name + " from lease " + lease.Id);
                            },
                            cancellationToken,
                            "Discharge");
                    });
            }
            catch (Exception)
            {
                // Every exception is swallowed here, including cancellation, so Discharge
                // completes normally even when the lease could not be removed.
                taskLog.Verbose($"Unable to release worker {workerId ?? "unknown worker"} from lease {workerTaskLeaseId ?? "unknown lease"} after 4 attempts.  Continuing anyway.  The lease will eventually be cleared by the system.  If this error persists, please contact Octopus support.");
            }
        }

        /// <summary>
        /// Creates a leaser bound to the given pool; the executor and toggle are not part of this
        /// signature.
        /// </summary>
        public delegate WorkerLeaser Factory(WorkerPool pool);
    }
}
