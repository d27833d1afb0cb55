/*
 * Builds the auto-deploy queue items for a run: one item for each deployment target that qualifies
 * for a project, environment and optional tenant combination. The public Build first loads
 * machine-filter triggers, lifecycles, tenants, environments and channels, each through its own
 * unit of work, then hands everything to the private Build. That method derives keys from the
 * projects with triggers, combining tenanted keys from tenant connections with untenanted keys
 * from the environments in the project's lifecycles, and restricts both to environments that the
 * supplied machines belong to. For each key, a machine filterer picks the qualifying machines, and
 * each one gets a queue item with a newly allocated id and the ids of the triggers that match it.
 * The items are only returned, not stored.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model;
using Octopus.Core.Model.AutoDeploy;
using Octopus.Core.Model.AutoDeployQueueItem;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Projects.ProjectTrigger;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources.Triggers;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Extensions;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Tenants;

namespace CalvaDor.ScheduledJobs.Jobs.AutoDeployments
{
    public class AutoDeployQueueItemBuilder : IAutoDeployQueueItemBuilder
    {
        readonly IAutoDeployTriggerFilter autoDeployTriggerFilter;
        /// <summary>
        /// Creates, per call to Build, the filterer that decides whether a machine qualifies for a
        /// given key.
        /// </summary>
        readonly IAutoDeployMachineFilterFactory autoDeployMachineFilterFactory;
        readonly IUnitOfWorkExecutor unitOfWorkExecutor;
        readonly IIdAllocator idAllocator;

        public AutoDeployQueueItemBuilder(IAutoDeployTriggerFilter autoDeployTriggerFilter, IAutoDeployMachineFilterFactory autoDeployMachineFilterFactory, IUnitOfWorkExecutor unitOfWorkExecutor, IIdAllocator idAllocator)
        {
            this.autoDeployTriggerFilter = autoDeployTriggerFilter;
            this.autoDeployMachineFilterFactory = autoDeployMachineFilterFactory;
            this.unitOfWorkExecutor = unitOfWorkExecutor;
            this.idAllocator = idAllocator;
        }

        public async Task<IReadOnlyList<AutoDeployQueueItem>> Build(IReadOnlyList<Project> projectsWithTriggers, IReadOnlyList<AutoDeployMachine> machines, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            // Loads machine-filter triggers for every project, not just the ones passed in; the
            // lookup by project id in the private Build picks out the relevant ones.
            var triggers = await GetTriggersForProjects(cancellationToken);

            // Collects every environment that any machine belongs to; keys are only produced for
            // these environments, so a project whose environments hold none of the machines gets
            // no items.
            var environmentIdsForMachines = machines.SelectMany(machine => machine.DeploymentTarget.EnvironmentIds).ToReferenceCollection();

            // These loads run one after another, each in its own unit of work, so they are not
            // read as a single consistent snapshot.
            var lifecycles = await GetLifecycles(cancellationToken);
            var tenants = await GetTenants(cancellationToken);
            var environments = await GetEnvironments(cancellationToken);
            var channels = await GetChannels(cancellationToken);

            return await Build(triggers, projectsWithTriggers, machines, environmentIdsForMachines, lifecycles, tenants, environments, channels, taskLog, cancellationToken);
        }

        /// <summary>
        /// Reads the whole channel table through the full-table cache; the untenanted key logic and
        /// the machine filterer match channels to projects in memory.
        /// </summary>
        async Task<IReadOnlyList<Channel>> GetChannels(CancellationToken cancellationToken)
            => await unitOfWorkExecutor.Execute(async (IReadOnlyDocumentStore<Channel, string> channelDocumentStore, CancellationToken ct) =>
                    await channelDocumentStore
                          .WithFullTableCache()
                          .Query()
                          .ToListAsync(ct),
                cancellationToken
                , nameof(GetChannels));

        async Task<IReadOnlyList<DeploymentEnvironmentBase>> GetEnvironments(CancellationToken cancellationToken
        )
            => await unitOfWorkExecutor
                .Execute(async (IReadOnlyDocumentStore<DeploymentEnvironmentBase, string> deploymentEnvironmentDocumentStore, CancellationToken ct) =>
                        await deploymentEnvironmentDocumentStore
                              .WithFullTableCache()
                              .Query()
                              .ToListAsync(ct),
                    cancellationToken,
                    nameof(GetEnvironments)
                );

        async Task<IReadOnlyList<Lifecycle>> GetLifecycles(CancellationToken cancellationToken)
            => await unitOfWorkExecutor.Execute(async (IReadOnlyDocumentStore<Lifecycle, string> lifecycleDocumentStore, CancellationToken ct) =>
                    await lifecycleDocumentStore
                          .WithFullTableCache()
                          .Query()
                          .ToListAsync(ct),
                cancellationToken,
                nameof(GetLifecycles)
            );

        async Task<IReadOnlyList<Tenant>> GetTenants(CancellationToken cancellationToken)
            => await unitOfWorkExecutor.Execute(async (IReadOnlyDocumentStore<Tenant, string> tenantDocumentStore, CancellationToken ct) =>
                    await tenantDocumentStore
                          .WithFullTableCache()
                          .Query()
                          .ToListAsync(ct),
                cancellationToken,
                nameof(GetTenants)
            );

        /// <summary>
        /// Only triggers whose filter type is MachineFilter are loaded; other trigger types never
        /// reach the filters below.
        /// </summary>
        async Task<IReadOnlyList<ProjectTrigger>> GetTriggersForProjects(CancellationToken cancellationToken)
            => await unitOfWorkExecutor.Execute(async (IOctopusQueryExecutor queryExecutor, CancellationToken ct) => await queryExecutor.Query<ProjectTrigger>().FilterModelsByTriggerFilterType(TriggerFilterType.MachineFilter).ToListAsync(ct),
                cancellationToken,
                nameof(GetTriggersForProjects)
            );

        async Task<IReadOnlyList<AutoDeployQueueItem>> Build(IReadOnlyList<ProjectTrigger> autoDeployTriggers, IReadOnlyList<Project> projectsWithTriggers, IReadOnlyList<AutoDeployMachine> autoDeployMachines,
                                                                    ReferenceCollection<DeploymentEnvironmentId> environmentIdsRelevantToMachines, IReadOnlyList<Lifecycle> lifecycles, IReadOnlyList<Tenant> tenants, IReadOnlyList<DeploymentEnvironmentBase> environments,
                                                                    IReadOnlyList<Channel> channels,
                                                                    ITaskLog taskLog, CancellationToken cancellationToken)
        {
            var autoDeployKeys
                = GetProjectTenantEnvironmentCombinationsAsAutoDeployKeys(projectsWithTriggers, environmentIdsRelevantToMachines, lifecycles, tenants, environments, channels);

            // Groups triggers by project; looking up a project with no triggers yields an empty
            // sequence rather than throwing.
            var triggersByProject = autoDeployTriggers.ToLookup(t => t.ProjectId);

            // Only static environments are passed to the filterer, which matches the untenanted
            // key logic that also keeps only static environments.
            var machineFilterer = autoDeployMachineFilterFactory.Create(
                projectsWithTriggers,
                tenants,
                lifecycles,
                environments.OfType<StaticDeploymentEnvironment>().ToList(),
                channels,
                cancellationToken);

            var autoDeployQueueItems = new List<AutoDeployQueueItem>();

            foreach (var autoDeployKey in autoDeployKeys)
            {
                // Keeps the project's triggers that apply to this key's environment for at least
                // one of all the machines, and gives that set to MeetsCriteria.
                var matchingProjectTriggers = autoDeployTriggerFilter.Filter(
                    triggersByProject[autoDeployKey.ProjectId].ToArray(),
                    autoDeployKey.EnvironmentId,
                    autoDeployMachines);

                // Lazy sequence; MeetsCriteria runs for each machine only as the loop below
                // enumerates it, and may write to the task log.
                var autoDeployMachinesForProject = autoDeployMachines.Where(autoDeployMachine => machineFilterer.MeetsCriteria(autoDeployMachine, autoDeployKey, matchingProjectTriggers, taskLog));
                foreach (var machine in autoDeployMachinesForProject)
                {
                    // Filters again for this single machine, so the item records only the triggers
                    // that match this target, which can be fewer than the set used above.
                    var triggersForMachine = autoDeployTriggerFilter
                        .Filter(triggersByProject[autoDeployKey.ProjectId].ToArray(), autoDeployKey.EnvironmentId, machine)
                        .Select(t => t.Id)
                        .ToReferenceCollection();

                    // One id is allocated per item, awaited in sequence, so a run with many
                    // qualifying machines makes that many allocation calls.
                    var idNum = await idAllocator.AllocateIdAsync<AutoDeployQueueItem, string>(cancellationToken);
                    var existingAutoDeployQueueItem = new AutoDeployQueueItem(autoDeployKey, idNum, machine.DeploymentTarget.Id, triggersForMachine);
                    autoDeployQueueItems.Add(existingAutoDeployQueueItem);
                }
            }

            return autoDeployQueueItems;
        }

        /// <summary>
        /// Pure in-memory combination of the loaded data; it does no I/O and depends only on its
        /// arguments.
        /// </summary>
        static IReadOnlyCollection<AutoDeployKey> GetProjectTenantEnvironmentCombinationsAsAutoDeployKeys(IReadOnlyList<Project> projectsThatHaveTriggers
            , ReferenceCollection<DeploymentEnvironmentId> environmentIdsRelevantToMachines
            , IReadOnlyList<Lifecycle> lifecycles
            , IReadOnlyList<Tenant> tenants
            , IReadOnlyList<DeploymentEnvironmentBase> environments
            , IReadOnlyList<Channel> channels)
        {
            // A project that allows both tenanted and untenanted deployments contributes keys from
            // both branches.
            var autoDeployKeysForTenanted = projectsThatHaveTriggers.SelectMany(project =>
            {
                // Projects that cannot deploy tenanted skip this branch entirely.
                if (!project.CanPerformTenantedDeployments())
                    return Enumerable.Empty<AutoDeployKey>();

                // For tenants linked to the project, each tenant/environment pair becomes a key if
                // a machine lives there; e.g. tenant T connected to project P in Env-1 and Env-2,
                // with machines only in Env-1, gives just the key (P, Env-1, T).
                var autoDeployKeys = tenants.Where(tenant
                                                       => tenant.ProjectEnvironments.Any(x => x.ProjectId == project.Id.ToProjectId()))
                                            .SelectMany(tenant
                                                            => tenant.GetConnectedEnvironmentIds(project.Id.ToProjectId())
                                                                     .Select(tenantEnvironmentId => new
                                                                     {
                                                                         tenant, tenantEnvironmentId
                                                                     }))
                                            .Where(a => environmentIdsRelevantToMachines.Contains(a.tenantEnvironmentId))
                                            .Select(a => new AutoDeployKey(project.Id.ToProjectId(), a.tenantEnvironmentId, a.tenant.Id.ToTenantId(), project.SpaceId));

                return autoDeployKeys;
            });

            // Untenanted keys come from lifecycle membership rather than tenant connections, and
            // carry a null tenant.
            var autoDeployKeysForUntenanted = projectsThatHaveTriggers.SelectMany(project =>
            {
                if (!project.CanPerformUntenantedDeployments())
                    return Enumerable.Empty<AutoDeployKey>();

                // This is a lazy query, so it is re-evaluated each time the lifecycle filter below
                // checks a lifecycle.
                var channelsInProject = channels.Where(c => c.ProjectId == project.Id.ToProjectId());
                // A lifecycle counts if any of the project's channels references it or it is the
                // project's own lifecycle.
                var lifecyclesInProject = lifecycles.Where(lc => channelsInProject.Any(channel => lc.IsMatch(channel.LifecycleId))
                                                                 || lc.Id == project.LifecycleId);

                // Single throws if a machine's environment id matches no loaded environment or
                // more than one; non-static environments are dropped, and an environment is kept
                // only if one of the project's lifecycles includes it, e.g. a machine in Env-3
                // with no project lifecycle covering Env-3 yields no untenanted key.
                var autoDeployKeys = environmentIdsRelevantToMachines.Select(environmentId => environments.Single(e => e.Id.ToDeploymentEnvironmentId() == environmentId))
                                                                     .OfType<StaticDeploymentEnvironment>()
                                                                     .Where(environment => lifecyclesInProject.Any(lc => lc.IncludesEnvironment(environment)))
                                                                     .Select(environment => new AutoDeployKey(project.Id.ToProjectId(), environment.Id.ToDeploymentEnvironmentId(), null, project.SpaceId));

                return autoDeployKeys;
            });

            // Tenanted keys come first, then untenanted; ToList runs the lazy queries once so the
            // key loop does not re-evaluate them.
            var autoDeployKeys = autoDeployKeysForTenanted.Concat(autoDeployKeysForUntenanted).ToList();

            return autoDeployKeys;
        }
    }
}
