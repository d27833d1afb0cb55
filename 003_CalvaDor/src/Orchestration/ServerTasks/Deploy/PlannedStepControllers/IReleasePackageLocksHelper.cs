/*
 * Declares one asynchronous call that reads an ExecutionPlan, takes a task log, and yields a
 * read-only list of planned release-package-lock plans.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Packages;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers
{
    public interface IReleasePackageLocksHelper
    {
        Task<IReadOnlyList<Planned<ReleasePackageLocksPlan>>> GetMachinePlans(ExecutionPlan plan, ITaskLog taskLog, CancellationToken cancellationToken);
    }
}
