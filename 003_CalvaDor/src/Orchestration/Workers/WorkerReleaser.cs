/*
 * Ends a task's use of leased workers. It first tries to release the package lock on each leased
 * worker, then releases all worker leases, and finally forgets the artifacts recorded for package
 * workers. WithWorkerLeasesOverride builds a releaser over a leaser factory switched to another
 * lease store.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Tasks;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.ExecutionsV2.Model.Planning;
using CalvaDor.ExecutionsV2.Model.WorkerLeasing;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using Octopus.Shared.Util;

namespace CalvaDor.Orchestration.Workers;

public class WorkerReleaser : IWorkerReleaser
{
    readonly IWorkerLeaserFactory workerLeaserFactory;
    readonly IPackageLockReleaser packageLockReleaser;
    readonly ITaskContext taskContext;

    public WorkerReleaser(IWorkerLeaserFactory workerLeaserFactory, IPackageLockReleaser packageLockReleaser, ITaskContext taskContext)
    {
        this.workerLeaserFactory = workerLeaserFactory;
        this.packageLockReleaser = packageLockReleaser;
        this.taskContext = taskContext;
    }

    /// <summary>
    /// Lock releases run one at a time, in order, and a failed release does not stop the remaining
    /// workers or the lease release that follows.
    /// </summary>
    public async Task Release(ITaskLog taskLog, AcquiredArtifactMap acquiredArtifacts, CancellationToken cancellationToken)
    {
        var packageLockReleaseResults = new List<bool>();
        foreach (var worker in workerLeaserFactory.GetAllLeasedWorkers())
        {
            packageLockReleaseResults.Add(await packageLockReleaser.TryReleasePackageLock(worker, taskContext.TaskId, taskLog, cancellationToken));
        }

        // Failures are counted and reported in a single warning. For example, results [true,
        // false, false] log a warning about 2 workers.
        var numberOfWorkersLeakingPackageLock = packageLockReleaseResults.Count(succeeded => !succeeded);
        if (numberOfWorkersLeakingPackageLock > 0)
            taskLog.Warn($"Failed to release package lock for {numberOfWorkersLeakingPackageLock} {"worker".Plural(numberOfWorkersLeakingPackageLock)}");

        // Leases are released only after every lock attempt, and package-worker artifacts are
        // forgotten last.
        await workerLeaserFactory.ReleaseAllWorkers(taskLog, cancellationToken);
        workerLeaserFactory.ForgetPackageWorkers(acquiredArtifacts);
    }

    /// <summary>
    /// A null override returns this instance. Otherwise the new releaser keeps the same lock
    /// releaser and task context.
    /// </summary>
    public IWorkerReleaser WithWorkerLeasesOverride(IWorkerLeases? workerLeasesOverride)
    {
        if (workerLeasesOverride == null)
            return this;
        return new WorkerReleaser(workerLeaserFactory.WithWorkerLeasesOverride(workerLeasesOverride), packageLockReleaser, taskContext);
    }
}
