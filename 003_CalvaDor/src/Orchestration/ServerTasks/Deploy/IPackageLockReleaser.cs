/*
 * Tries to release a package lock on a machine for a task id and reports whether it succeeded.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Machines;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace CalvaDor.Orchestration.ServerTasks.Deploy;

public interface IPackageLockReleaser
{
    Task<bool> TryReleasePackageLock(ExecutionsMachine machine, string taskId, ITaskLog taskLog, CancellationToken cancellationToken);
}
