/*
 * Declares a planner that turns an execution plan, the built-in feed and the list of dependencies
 * that actions require into acquisition task plans, streamed asynchronously as Planned wrappers so
 * a caller can consume them one at a time.
 */
using System.Collections.Generic;
using System.Threading;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Core.Model.Policies;
using Octopus.Core.Model.Retention;
using Octopus.Core.Persistence;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire
{
    public interface IAcquisitionTaskPlanner
    {
        /// <summary>
        /// Machine policies and space default retention policies are passed as read-only document
        /// stores rather than as loaded collections.
        /// </summary>
        IAsyncEnumerable<Planned<AcquisitionTaskPlan>> PlanTasks(ExecutionPlan plan,
            FeedDto builtInFeedDto,
            IReadOnlyList<DependencyRequiredByAction> dependenciesRequiredByActions,
            ITaskLog taskLog,
            IReadOnlyDocumentStore<MachinePolicy, string> machinePolicyDocumentStore,
            IReadOnlyDocumentStore<SpaceDefaultMachinePackageCacheRetentionPolicy, string> spaceDefaultRetentionPolicyDocumentStore,
            CancellationToken cancellationToken);
    }
}
