/*
 * Reads every auto-deploy queue item across all space partitions in one unit of work and groups
 * the items by key, which carries the project, environment, tenant and space. It then fetches the
 * latest successful deployments for every project involved in a single query. A group is skipped
 * if a deployment is already in progress for its key and targets, and dropped if its project no
 * longer exists. Otherwise it is redeployed from a matching successful deployment, or from the
 * project's release override for that environment and tenant. Groups that fail, or that find
 * nothing to redeploy, have their items deleted so they are not retried, while skipped groups keep
 * their items for the next pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.AutoDeployQueueItem;
using Octopus.Core.Model.Projects;
using static Octopus.Core.Model.Projects.DeploymentsQueryGenerator;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Spaces;
using Octopus.CoreUtilities.Extensions;
using Octopus.Diagnostics;
using CalvaDor.ScheduledJobs.Jobs.AutoDeployments.AutoDeployKeyFilters;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Time;
using Serilog;
using AutoDeployKey = Octopus.Core.Model.AutoDeploy.AutoDeployKey;

namespace CalvaDor.ScheduledJobs.Jobs.AutoDeployments
{
    public class AutoDeployQueueReader : IAutoDeployQueueReader
    {
        /// <summary>
        /// Runs deployment-creator calls inside the space taken from each group's key.
        /// </summary>
        readonly ISpaceContextSwitcher spaceContextSwitcher;
        readonly IClock clock;
        /// <summary>
        /// Used twice: once for the whole read-and-process pass, and again in each separate call
        /// that deletes poison items.
        /// </summary>
        readonly IUnitOfWorkExecutor unitOfWorkExecutor;
        readonly ILogger logger;

        public AutoDeployQueueReader(ISpaceContextSwitcher spaceContextSwitcher,
            IClock clock,
            IUnitOfWorkExecutor unitOfWorkExecutor,
            ILogger logger)
        {
            this.spaceContextSwitcher = spaceContextSwitcher;
            this.clock = clock;
            this.unitOfWorkExecutor = unitOfWorkExecutor;
            this.logger = logger;
        }

        public async Task ReadAndProcessFromQueue(ITaskLog taskLog,
            CancellationToken cancellationToken)
        {
            await unitOfWorkExecutor.Execute<IOctopusQueryExecutor, IDocumentStore<Project, string>>(
                async (queryExecutor, projectDocumentStore, ct) =>
                {
                    // The system runner over all partitions returns queue items from every space
                    // in one list.
                    var queue = await queryExecutor.AsSystemRunner()
                        .ForSpaceContext(SpacePartitionsDefinition.AllPartitions())
                        .Query<AutoDeployQueueItem>().ToListAsync(ct);

                    taskLog.Verbose($"{queue.Count} queue items to be actioned.");

                    // With an empty queue, neither the in-progress filter nor the deployment query
                    // is built.
                    if (queue.None()) return;

                    // Built once per pass and shared by every group.
                    var deploymentInProgressMachineFilter =
                        DeploymentInProgressForKeyFilter.Create(queryExecutor, clock, taskLog);

                    // Items with equal keys form one group, so all their targets are deployed or
                    // discarded together.
                    var deployGroups = queue.GroupBy(qi => qi.Key).ToList();

                    taskLog.Verbose($"{deployGroups.Count} deploy groups.");

                    // Distinct project ids mean one query covers all groups. For example, groups
                    // for project P in environments E1 and E2 ask for P only once, and each group
                    // then filters the results in memory.
                    var latestSuccessfulDeployments = await DeploymentsQueryGenerator.GetLatestSuccessfulQuery(queryExecutor, deployGroups.Select(dg => dg.Key.ProjectId.Value).Distinct().ToArray()).ToListAsync(ct);
                    
                    foreach (var deployGroup in deployGroups)
                    {
                        try
                        {
                            // Tenant ids are compared with null allowed, so an untenanted group
                            // only matches untenanted deployments. ProcessGroup takes the first
                            // match, so the order of the query results decides which deployment is
                            // reused.
                            var latestSuccessfulDeploymentsForProjectEnvironmentAndTenant =
                                latestSuccessfulDeployments
                                    .Where(deployment => string.Equals(deployment.ProjectId.Value, deployGroup.Key.ProjectId.Value, StringComparison.Ordinal))
                                    .Where(deployment => string.Equals(deployment.EnvironmentId.Value, deployGroup.Key.EnvironmentId.Value, StringComparison.Ordinal))
                                    .Where(deployment => string.Equals(deployment.TenantId?.Value, deployGroup.Key.TenantId?.Value, StringComparison.Ordinal));
                            
                            taskLog.Verbose($"Processing group {deployGroup.Key}.");
                            await ProcessGroup(projectDocumentStore, deployGroup, deploymentInProgressMachineFilter,
                                latestSuccessfulDeploymentsForProjectEnvironmentAndTenant.ToArray(), taskLog, ct);
                        }
                        catch (AutoDeployFoundNoMachinesException e)
                        {
                            await RemovePoisonQueueItemsAndCommit(deployGroup, ct);
                            taskLog.Verbose(e.Message);
                        }
                        catch (Exception e)
                        {
                            await RemovePoisonQueueItemsAndCommit(deployGroup, ct);
                            // The null-conditional tolerates null items while the target ids are
                            // joined for the message.
                            var machines = string.Join(",", deployGroup.Select(s => s?.TargetId));
                            logger.Error(e, "Auto deploy of deploy group failed: {DeploymentGroup}. Machines: ({Machines}).", deployGroup.Key, machines);
                            taskLog.Error(e, $"Auto deploy of deploy group failed: {deployGroup.Key}. Machines: ({machines}).");
                        }
                    }
                },
                cancellationToken, "ReadAndProcessFromQueue");
        }

        /// <summary>
        /// Decides what happens to one group: wait, discard, requeue an existing deployment, or
        /// create a new deployment from an override release. Exceptions thrown here are handled by
        /// the caller's catch blocks.
        /// </summary>
        async Task ProcessGroup(IDocumentStore<Project, string> projectDocumentStore,
            IGrouping<AutoDeployKey, AutoDeployQueueItem> deployGroup,
            DeploymentInProgressForKeyFilter deploymentInProgressForKeyFilter,
            IReadOnlyCollection<PartialDeployment> latestSuccessfulDeploymentsForProjectEnvironmentAndTenant,
            ITaskLog taskLog,
            CancellationToken cancellationToken)
        {
            // Returning here leaves the queue items in place, so the group is tried again on a
            // later pass.
            if (deploymentInProgressForKeyFilter.MeetsCriteria(deployGroup.Key, deployGroup.Select(dg => dg.TargetId).ToArray()))
            {
                taskLog.Verbose($"Considered an auto-deploy of {deployGroup.Key} but there is already a deployment in progress. Trying again next time.");
                return;
            }

            var project = await projectDocumentStore.GetOrNullAsync(deployGroup.Key.ProjectId.Value, cancellationToken);

            // The project is gone, so its items can never deploy and are deleted.
            if (project is null)
            {
                await RemovePoisonQueueItemsAndCommit(deployGroup, cancellationToken);
                return;
            }

            // SingleOrDefault throws if more than one override matches. That exception reaches the
            // general handler, which deletes the group.
            var autoDeployReleaseOverride =
                project.AutoDeployReleaseOverrides.SingleOrDefault(o =>
                    string.Equals(o.EnvironmentId.Value, deployGroup.Key.EnvironmentId.Value, StringComparison.Ordinal) &&
                    string.Equals(o.TenantId?.Value, deployGroup.Key.TenantId?.Value, StringComparison.Ordinal));

            if (autoDeployReleaseOverride is null)
            {
                await Deploy(
                    latestSuccessfulDeploymentsForProjectEnvironmentAndTenant.FirstOrDefault(),
                    deployGroup, taskLog, cancellationToken);
            }
            else
            {
                // The override release is only reused if it is among the latest successful
                // deployments for this project, environment and tenant.
                var releaseDeployment =
                    latestSuccessfulDeploymentsForProjectEnvironmentAndTenant.FirstOrDefault(deployment =>
                        deployment.ReleaseId == autoDeployReleaseOverride.ReleaseId);

                if (releaseDeployment == null)
                {
                    // No reusable deployment of the override release exists, so a new one is
                    // created from it in the group's space.
                    await spaceContextSwitcher.PerformInSpaceContext<IAutoDeploymentCreator>(deployGroup.Key.SpaceId,
                        async (creator, ct) =>
                        {
                            await creator.CreateNewDeploymentFromReleaseOverrideAndCommit(deployGroup,
                                autoDeployReleaseOverride.ReleaseId,
                                taskLog, ct);
                        }, cancellationToken);
                }
                else
                {
                    await Deploy(releaseDeployment, deployGroup, taskLog, cancellationToken);
                }
            }
        }

        /// <summary>
        /// Deletes each item in the group through a query executor obtained from its own
        /// unit-of-work call, not the outer pass's executor.
        /// </summary>
        async Task RemovePoisonQueueItemsAndCommit(IGrouping<AutoDeployKey, AutoDeployQueueItem> deployGroup,
            CancellationToken cancellationToken)
        {
            await unitOfWorkExecutor.Execute<IOctopusQueryExecutor>(async (queryExecutor, ct) =>
            {
                // The lambda must be async for this call, but the deletes are synchronous, so a
                // completed task is awaited.
                await Task.CompletedTask;

                foreach (var item in deployGroup)
                {
                    queryExecutor.Delete(item);
                }
            }, cancellationToken, "RemovePoisonQueueItemsAndCommit");
        }

        /// <summary>
        /// Requeues the given deployment for the group's targets. If there is no deployment, the
        /// items are deleted instead, because nothing could be redeployed.
        /// </summary>
        async Task Deploy(PartialDeployment deployment,
            IGrouping<AutoDeployKey, AutoDeployQueueItem> deployGroup,
            ITaskLog taskLog,
            CancellationToken cancellationToken)
        {
            if (deployment != null)
            {
                taskLog.Verbose($"Attempting to re-deploy {deployment.Name} for {deployGroup.Key}");

                await spaceContextSwitcher.PerformInSpaceContext<IAutoDeploymentCreator>(deployGroup.Key.SpaceId,
                    async (creator, c) =>
                    {
                        await creator.RequeueExistingDeployment(deployGroup, deployment.Id, taskLog, c);
                    },
                    cancellationToken);
            }
            else
            {
                taskLog.Verbose($"Attempted a deployment but could not find a latest successful deployment. ({deployGroup.Key})");
                await RemovePoisonQueueItemsAndCommit(deployGroup, cancellationToken);
            }
        }
    }
}
