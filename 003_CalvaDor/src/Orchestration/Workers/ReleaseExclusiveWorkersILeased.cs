/*
 * Holds an exclusive lease on one given worker for one task and discharges it on disposal.
 * NewWorkerReleaser builds the object and takes the lease straight away. Lease only asks the
 * leaser when no lease is held yet. Disposal discharges through the same leaser and sets a flag,
 * so a second dispose does nothing.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Machines.Workers;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace CalvaDor.Orchestration.Workers
{
    public class ReleaseExclusiveWorkersILeased : IAsyncDisposable
    {
        private readonly string taskId;
        private readonly ITaskLog taskLog;
        private readonly IWorkerLeaser leaser;
        private WorkerTaskLease? lease;
        private bool released;

        /// <summary>
        /// Its token, not a caller's, goes to Discharge, so releasing does not depend on a token
        /// that may already be cancelled. Nothing here ever cancels it.
        /// </summary>
        private readonly CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

        private ReleaseExclusiveWorkersILeased(Worker worker, IWorkerLeaser leaser, string taskId, ITaskLog taskLog)
        {
            Worker = worker;
            this.leaser = leaser;
            this.taskId = taskId;
            this.taskLog = taskLog;
        }

        public Worker Worker { get; private set; }

        public static async Task<ReleaseExclusiveWorkersILeased> NewWorkerReleaser(Worker worker, IWorkerLeaser leaser, string taskId, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            return await new ReleaseExclusiveWorkersILeased(worker, leaser, taskId, taskLog).Lease(cancellationToken);
        }

        public async Task<ReleaseExclusiveWorkersILeased> Lease(CancellationToken cancellationToken)
        {
            // The ??= keeps the first lease, so a repeated call returns this object without taking
            // a second lease.
            lease ??= await leaser.TakeExclusiveLease(Worker, taskId, taskLog, cancellationToken);

            return this;
        }

        public void Dispose()
        {
            // The synchronous path blocks until the asynchronous discharge has finished.
            DisposeAsync().AsTask().GetAwaiter().GetResult();
        }

        public async ValueTask DisposeAsync()
        {
            // Disposing twice discharges at most once, because released is set only after
            // Discharge returns.
            if (!released)
            {
                await leaser.Discharge(lease!.Id, lease.WorkerId, taskLog, cancellationTokenSource.Token);
                released = true;
            }

            GC.SuppressFinalize(this);
        }
    }
}
