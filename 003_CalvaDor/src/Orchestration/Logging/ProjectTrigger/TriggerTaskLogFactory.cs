/*
 * Builds a tree of log blocks under the current task log, with a block for each space, a block for
 * each project inside it, and a block for each trigger inside that, so trigger output is grouped
 * by where the trigger lives. CreateLogBlocks loads the triggers' projects, then those projects'
 * spaces, creates every block in name order and hands the lookups to a TriggerLogBlocks instance.
 * Callers get a trigger's or project's log through that instance and fall back to the current
 * stack log when no block exists. Blocks are finished one by one or all together on Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Projects.ProjectTrigger;
using Octopus.Core.Orchestration.ServerTasks;
using Octopus.Core.Persistence;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.HostServices.Infrastructure;
using CalvaDor.MessageContracts.Features.ProjectTriggers;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.Orchestration.Logging.ProjectTrigger
{
    /// <summary>
    /// Holds only factories and stores, so each CreateLogBlocks call builds a fresh set of blocks
    /// of its own.
    /// </summary>
    public class TriggerTaskLogFactory
    {
        private readonly ITaskLogStackFactory taskLogStackFactory;
        private readonly ITaskLogFactory taskLogFactory;
        private readonly IReadOnlyDocumentStore<Core.Model.Projects.Project, string> projectStore;
        private readonly IReadOnlyDocumentStore<Core.Model.Spaces.Space, string> spaceStore;

        public TriggerTaskLogFactory(ITaskLogStackFactory taskLogStackFactory,
            ITaskLogFactory taskLogFactory,
            IReadOnlyDocumentStore<Core.Model.Projects.Project, string> projectStore,
            IReadOnlyDocumentStore<Core.Model.Spaces.Space, string> spaceStore)
        {
            this.taskLogStackFactory = taskLogStackFactory;
            this.taskLogFactory = taskLogFactory;
            this.projectStore = projectStore;
            this.spaceStore = spaceStore;
        }

        /// <summary>
        /// The default log to push events to before anything is overridden.
        /// </summary>
        public ILog GetBaseLog()
        {
            // Returns whatever log is on top of the task log stack right now, which is also where
            // new space blocks are attached.
            return taskLogStackFactory.PeekTaskLog();
        }

        /// <summary>
        /// Creates the space and project blocks to start logging to
        /// </summary>
        public async Task<ITriggerLogs> CreateLogBlocks(
            IReadOnlyCollection<Core.Model.Projects.ProjectTrigger.ProjectTrigger> projectTriggers,
            CancellationToken ct)
        {
            // All blocks are created before any trigger is handled, so their order in the log
            // follows space, project and trigger names rather than the order of processing.
            var (logBlocksByTriggerId, logBlocksByProjectId, allTaskLogBlocks) =
                await PreLoadLogBlocksForTriggers(projectTriggers, ct);

            return new TriggerLogBlocks(
                logBlocksByTriggerId,
                logBlocksByProjectId,
                allTaskLogBlocks,
                taskLogStackFactory,
                taskLogFactory);
        }

        private async Task<(
                Dictionary<ProjectTriggerId, ITaskLog> logBlocksByTriggerId,
                Dictionary<ProjectId, ITaskLog> logBlocksByProjectId,
                List<ITaskLog> allTaskLogBlocks)>
            PreLoadLogBlocksForTriggers(IReadOnlyCollection<Core.Model.Projects.ProjectTrigger.ProjectTrigger>
                    projectTriggers,
                CancellationToken cancellationToken)
        {
            // we need to load all the projects, which will then give us the space ids
            var projectIds = projectTriggers.Select(t => t.ProjectId.Value).Distinct().ToArray();
            var projects = await projectStore.TryGetManyAsync(projectIds, cancellationToken);

            var spaceIds = projects.Select(p => p.SpaceId.Value).Distinct().ToArray();

            // A trigger whose project or space is missing from these results gets no block, and
            // later lookups for it fall back to the stack log.
            var spaces = await spaceStore.TryGetManyAsync(spaceIds, cancellationToken);
            // ToLookup returns an empty sequence for a missing key instead of throwing, so the
            // nested loops below need no existence checks.
            var projectsBySpaceId = projects.ToLookup(p => p.SpaceId);
            var triggersByProjectId = projectTriggers.ToLookup(f => f.ProjectId);

            var allTaskLogBlocks = new List<ITaskLog>();
            var logBlocksByTriggerId = new Dictionary<ProjectTriggerId, ITaskLog>();
            var logBlocksByProjectId = new Dictionary<ProjectId, ITaskLog>();

            // Sorting by name at each level gives an alphabetical layout, so spaces named B and A
            // produce A's block first.
            foreach (var space in spaces.OrderBy(s => s.Name))
            {
                // ensure the block is added to the root block to make sure new items are shown at the end and we don't
                // overload the stack log. Each time we will add a full space block of results
                var spaceBlock = taskLogFactory.CreateBlock(taskLogStackFactory.PeekTaskLog(), space.Name);
                // Each parent is added to this list before its children, and Dispose depends on
                // that order.
                allTaskLogBlocks.Add(spaceBlock);

                foreach (var project in projectsBySpaceId[space.Id.ToSpaceId()].OrderBy(p => p.Name))
                {
                    var projectBlock = taskLogFactory.CreateBlock(spaceBlock, project.Name);
                    logBlocksByProjectId.Add(project.Id.ToProjectId(), projectBlock);
                    allTaskLogBlocks.Add(projectBlock);

                    foreach (var trigger in triggersByProjectId[project.Id.ToProjectId()]
                                 .OrderBy(t => t.Name))
                    {
                        var taskLog = taskLogFactory.CreateBlock(projectBlock, trigger.Name);
                        // Dictionary.Add throws if the same trigger id appears twice in the input.
                        logBlocksByTriggerId.Add(trigger.ProjectTriggerId, taskLog);
                        allTaskLogBlocks.Add(taskLog);
                    }
                }
            }

            return (logBlocksByTriggerId: logBlocksByTriggerId,
                logBlocksByProjectId: logBlocksByProjectId,
                allTaskLogBlocks: allTaskLogBlocks);
        }

        /// <summary>
        /// The created blocks for different log messages
        /// </summary>
        private class TriggerLogBlocks : ITriggerLogs
        {
            /// <summary>
            /// Not readonly because Dispose replaces it.
            /// </summary>
            private List<ITaskLog> allTaskLogBlocks;
            private readonly ITaskLogStackFactory taskLogStackFactory;
            private readonly ITaskLogFactory taskLogFactory;
            private readonly Dictionary<ProjectTriggerId, ITaskLog> logBlocksByTriggerId;
            private readonly Dictionary<ProjectId, ITaskLog> logBlocksByProjectId;

            public TriggerLogBlocks(
                Dictionary<ProjectTriggerId, ITaskLog> logBlocksByTriggerId,
                Dictionary<ProjectId, ITaskLog> logBlocksByProjectId,
                List<ITaskLog> allTaskLogBlocks,
                ITaskLogStackFactory taskLogStackFactory,
                ITaskLogFactory taskLogFactory)
            {
                this.allTaskLogBlocks = allTaskLogBlocks;
                this.taskLogStackFactory = taskLogStackFactory;
                this.taskLogFactory = taskLogFactory;
                this.logBlocksByTriggerId = logBlocksByTriggerId;
                this.logBlocksByProjectId = logBlocksByProjectId;
            }

            /// <summary>
            /// Finishes one trigger's block ahead of Dispose, and does nothing for a trigger that
            /// has no block.
            /// </summary>
            public void Finish(IHaveProjectTriggerId trigger)
            {
                if (logBlocksByTriggerId.TryGetValue(trigger.ProjectTriggerId, out var taskLog))
                {
                    taskLogFactory.Finish(taskLog);
                }
            }

            /// <summary>
            /// A trigger with no block, for example one whose project was not loaded, writes to the
            /// current stack log instead.
            /// </summary>
            public ILog GetLogForTrigger(IHaveProjectTriggerId trigger)
            {
                if (!logBlocksByTriggerId.TryGetValue(trigger.ProjectTriggerId, out var taskLog))
                    return taskLogStackFactory.PeekTaskLog();

                return taskLog;
            }

            public void WriteToLogsForTriggers<T>(IEnumerable<T> triggers,
                Action<ILog> logAction) where T : IHaveProjectTriggerId
            {
                // Each trigger's log is resolved through GetLogForTrigger, so the action still
                // runs for an unknown trigger, against the stack log.
                triggers.ForEach(trigger => logAction(GetLogForTrigger(trigger)));
            }

            public void WriteToLogsForTriggers<T>(IEnumerable<T> triggers,
                Action<ILog, T> logAction) where T : IHaveProjectTriggerId
            {
                // The same as the overload above, but the action also receives the trigger, so it
                // can write details about it.
                triggers.ForEach(trigger => logAction(GetLogForTrigger(trigger), trigger));
            }

            public ILog GetLogForProject(ProjectId projectId)
            {
                // A project with no block, for example one with no loaded space, falls back to the
                // current stack log.
                if (!logBlocksByProjectId.TryGetValue(projectId, out var taskLog))
                    return taskLogStackFactory.PeekTaskLog();

                return taskLog;
            }

            public void Dispose()
            {
                // Blocks were added parent first, so they are finished in reverse: each trigger
                // and project before the block that holds it.
                for (var i = allTaskLogBlocks.Count - 1; i >= 0; i--)
                {
                    taskLogFactory.Finish(allTaskLogBlocks[i]);
                }

                // Swapping in an empty list means a second Dispose finishes nothing.
                allTaskLogBlocks = new List<ITaskLog>();
            }
        }
    }
}
