/*
 * Builds, from an execution plan, a read-only list of DependencyRequiredByActionBeforeLeasing
 * entries, logging to the given task log.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire
{
    public interface IRequiredGitResourceListBuilder
    {
        Task<IReadOnlyList<DependencyRequiredByActionBeforeLeasing>> Build(ExecutionPlan plan, ITaskLog taskLog, CancellationToken cancellationToken);
    }
}
