/*
 * Runs one lock release and turns an unsuccessful result into a task-log warning. Exceptions from
 * the releaser are not caught here; they reach the calling handler, which reports them as a failed
 * event.
 */
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition.ReleasePackageLocks;

public class PackageLockReleaserRunner
{
    public static async Task ReleasePackageLock(IPackageLockReleaser packageLockReleaser, Core.ExecutionsV2.Machines.ExecutionsMachine destinationMachine, string taskId, ITaskLog taskLog, CancellationToken cancellationToken)
    {
        var released = await packageLockReleaser.TryReleasePackageLock(
            destinationMachine,
            taskId,
            taskLog,
            cancellationToken);

        // A false result does not throw, so both handlers still publish their success event after
        // this warning.
        if (!released)
        {
            taskLog.Warn($"Releasing package lock for {destinationMachine.Name} was unsuccessful");
        }
    }
}
