/*
 * Builds the pre-leasing dependency list for an execution plan against a given set of feeds,
 * returning a mutable List, whereas the git resource builder returns a read-only list.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;

public interface IRequiredPackageListBuilder
{
    Task<List<DependencyRequiredByActionBeforeLeasing>> Build(
        ExecutionPlan plan,
        IReadOnlyCollection<FeedDto> feeds,
        ITaskLog taskLog,
        CancellationToken cancellationToken);
}
