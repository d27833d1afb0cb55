/*
 * Builds auto-deploy queue items for machines that had events within an auto-ID range. It gathers
 * the enabled projects, across all spaces, that have at least one trigger, and fetches the
 * machines that triggered in the range. It then groups both by space and hands each group, inside
 * that space's context, to a queue item builder. The per-space results are flattened into one
 * list. If either input is empty, the work ends early with an empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.AutoDeploy;
using Octopus.Core.Model.AutoDeployQueueItem;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Projects.ProjectTrigger;
using Octopus.Core.Extensions;
using Octopus.Core.Persistence;
using Octopus.Core.Spaces;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Shared.Util;
using Octopus.CoreUtilities.Extensions;

namespace CalvaDor.ScheduledJobs.Jobs.AutoDeployments
{
    class TriggeredTargetsQueueItemsQuery : ITriggeredTargetsQueueItemsQuery
    {
        readonly IAutoDeployMachineFinder autoDeployMachineFinder;
        readonly ISpaceContextSwitcher spaceContextSwitcher;
        readonly IDocumentStore<Project, string> projectDocumentStore;
        readonly IDocumentStore<ProjectTrigger, string> projectTriggerDocumentStore;

        public TriggeredTargetsQueueItemsQuery(IAutoDeployMachineFinder autoDeployMachineFinder,
            ISpaceContextSwitcher spaceContextSwitcher,
            IDocumentStore<Project, string> projectDocumentStore,
            IDocumentStore<ProjectTrigger, string> projectTriggerDocumentStore)
        {
            this.autoDeployMachineFinder = autoDeployMachineFinder;
            this.spaceContextSwitcher = spaceContextSwitcher;
            // Both stores drop space scoping so that their queries see projects and triggers in
            // every space; each group is later handled per space through the context switcher.
            this.projectDocumentStore = projectDocumentStore.WithoutScoping("This is a system-level query that wants to see triggers across all spaces and projects");
            this.projectTriggerDocumentStore = projectTriggerDocumentStore.WithoutScoping("This is a system-level query that wants to see triggers across all spaces and projects");
        }

        /// <summary>
        /// lastPassEventAutoId is nullable and is passed unchanged, together with upToEventAutoId,
        /// to the machine finder.
        /// </summary>
        public async Task<IReadOnlyList<AutoDeployQueueItem>> GetQueueItems(long? lastPassEventAutoId, long upToEventAutoId, ITaskLog taskLog, CancellationToken ct)
        {
            // Projects are loaded first, so a system with no triggered projects never asks for
            // machine events.
            var projectsThatHaveTriggers = await GetProjectsThatHaveTriggers(ct);
            if (projectsThatHaveTriggers.None())
                return new List<AutoDeployQueueItem>();

            var machinesSinceLastPass = await autoDeployMachineFinder.GetDeploymentTargetsThatHaveTriggeredBetweenAutoIds(
                lastPassEventAutoId,
                upToEventAutoId,
                ct);
            // If there are no machines in any space that have been deployed to since the last pass, don't process anything
            if (machinesSinceLastPass.None()) return new List<AutoDeployQueueItem>();

            taskLog.Verbose("Processing automatic deployments for triggers...");
            
            // Each machine is listed as "Name (Id)" in one comma-separated line.
            if (machinesSinceLastPass.Any())
                taskLog.Verbose(
                    $"Including the {"machine".Plural(machinesSinceLastPass.Count)} {string.Join(", ", machinesSinceLastPass.Select(m => m.DeploymentTarget.Name + " (" + m.DeploymentTarget.Id + ")"))} because events were found since triggers were last processed.");

            return await BuildQueueItemsForEachSpace(machinesSinceLastPass, projectsThatHaveTriggers, taskLog, ct);
        }

        void LogProjectsConsidered(SpaceId spaceId, Project[] projectsWithTriggers, ITaskLog taskLog)
        {
            taskLog.Verbose(
                $"In space {spaceId}, the enabled projects with triggers that are being considered are: {string.Join(",", projectsWithTriggers.Select(p => p.Name))}");
        }

        void LogMachinesConsidered(SpaceId spaceId, AutoDeployMachine[] machinesSinceLastPass, ITaskLog taskLog)
        {
            taskLog.Verbose(
                $"In space {spaceId}, the machines that had events since the last auto deploy run and are being considered are: {string.Join(",", machinesSinceLastPass.Select(m => m.DeploymentTarget?.Name))}");
        }

        async Task<List<Project>> GetProjectsThatHaveTriggers(CancellationToken cancellationToken)
        {
            // All triggers are read and their project IDs collected into a set, so a project with
            // several triggers counts once. For example, triggers on Projects-1 and Projects-2,
            // with Projects-2 disabled, yield only Projects-1.
            var projectIdsWithTriggers = (await projectTriggerDocumentStore.Query().ToListAsync(cancellationToken))
                .Select(t => t.ProjectId.Value).ToHashSet();
            var projects = await projectDocumentStore.Query()
                .Where(p => !p.IsDisabled)
                .ToListAsync(cancellationToken);
            return projects.Where(p => projectIdsWithTriggers.Contains(p.Id)).ToList();
        }

        async Task<IReadOnlyList<AutoDeployQueueItem>> BuildQueueItemsForEachSpace(IReadOnlyCollection<AutoDeployMachine> machinesSinceLastPass,
            IReadOnlyList<Project> projectsThatHaveTriggers,
            ITaskLog taskLog,
            CancellationToken cancellationToken)
        {
            // Spaces come only from the machines, so a space whose projects have triggers but
            // where no machine triggered is never built. A space with machines but no triggered
            // projects still calls the builder, with an empty project array.
            return await machinesSinceLastPass
                .Select(machine => machine.DeploymentTarget.SpaceId)
                .Distinct()
                .ToAsyncEnumerable()
                .SelectMany(async (spaceId, ct) =>
                {
                    var machinesInSpace = machinesSinceLastPass
                        .Where(machine => machine.DeploymentTarget.SpaceId == spaceId)
                        .ToArray();
                
                    var projectsInSpace = projectsThatHaveTriggers
                        .Where(project => project.SpaceId == spaceId)
                        .ToArray();
                    
                    // The builder is obtained through PerformInSpaceContext for this space ID and
                    // is given only this space's projects and machines.
                    var queueItems = await spaceContextSwitcher.PerformInSpaceContext<IAutoDeployQueueItemBuilder, IReadOnlyList<AutoDeployQueueItem>>(spaceId, 
                        async (builder, ct2) =>
                        {
                            return await builder.Build(projectsInSpace, machinesInSpace, taskLog, ct2);
                        }, ct);
                    
                    // These lines are logged after building, so they follow whatever the builder
                    // wrote for the space.
                    LogMachinesConsidered(spaceId, machinesInSpace, taskLog);
                    LogProjectsConsidered(spaceId, projectsInSpace, taskLog);

                    return queueItems.AsEnumerable();
                })
                .ToListAsync(cancellationToken: cancellationToken);
        }
    }
}
