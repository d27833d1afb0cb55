/*
 * Finds enabled deployment targets whose machine-state events fall in an event AutoId window and
 * attaches the triggering events to each target. One path examines a single window directly. The
 * other asks a stored procedure for deployments that completed in a window, then examines the
 * window each deployment itself spanned, keeping only targets in that deployment's environment.
 * Event queries run on the caller's query executor, while target lookups open their own
 * transaction against the full-table cache.
 */
using System.Collections.Generic;
using System.Linq;
using Nevermore;
using CommandParameterValues = Nevermore.CommandParameterValues;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Machines;
using Octopus.Core.Model.AutoDeploy;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Projects;
using Octopus.Core.RelationalStorage;
using Octopus.CoreUtilities.Extensions;
using Octopus.Shared.Diagnostics;
using Octopus.Shared.Util;

namespace CalvaDor.Schedules.AutoDeployments
{
    interface IAutoDeployMachineFinder
    {
        /// <summary>
        /// Both bounds are optional; the lower bound is exclusive and the upper bound inclusive.
        /// </summary>
        IReadOnlyCollection<AutoDeployMachine> GetDeploymentTargetsThatHaveTriggeredBetweenAutoIds(IQueryExecutor queryExecutor, long? fromAutoId, long? toAutoId);

        IReadOnlyCollection<AutoDeployMachine> GetDeploymentTargetsThatTriggeredWhileDeploymentsInProgress(IQueryExecutor queryExecutor, long fromAutoId, long toAutoId);
    }

    public class AutoDeployMachineFinder : IAutoDeployMachineFinder
    {
        readonly IOctopusRelationalStore store;
        readonly DeploymentTargetMap machineMap;
        readonly ILogWithContext log;

        public AutoDeployMachineFinder(IOctopusRelationalStore store,
            DeploymentTargetMap machineMap,
            ILogWithContext log)
        {
            this.store = store;
            this.machineMap = machineMap;
            this.log = log;
        }

        /// <summary>
        /// Only events in the machine-state categories are considered.
        /// </summary>
        public IReadOnlyCollection<AutoDeployMachine> GetDeploymentTargetsThatHaveTriggeredBetweenAutoIds(
            IQueryExecutor queryExecutor,
            long? fromAutoId,
            long? toAutoId)
        {
            var relevantMachinesStateEvents = GetEventsBetweenAutoIds(
                queryExecutor,
                fromAutoId,
                toAutoId,
                EventGroup.MachineState.GetCategories().ToArray());

            return GetDeploymentTargetsThatHaveTriggered(relevantMachinesStateEvents);
        }

        /// <summary>
        /// Events are grouped by the machine they relate to, and events with a null or whitespace
        /// machine id are discarded. Targets that are disabled or absent from the cache drop out,
        /// so the result can hold fewer machines than there are groups. First always finds a group,
        /// because the ids were taken from the groups.
        /// </summary>
        IReadOnlyCollection<AutoDeployMachine> GetDeploymentTargetsThatHaveTriggered(IEnumerable<Event> events)
        {
            var eventsGroupedByMachineId = events
                    .GroupBy(@event => @event.GetRelatedDocumentOrDefault(machineMap))
                    .Select(grouping => new
                    {
                        MachineId = grouping.Key,
                        Events = grouping.ToHashSet()
                    })
                    .Where(x => !string.IsNullOrWhiteSpace(x.MachineId))
                    .ToList();

            // Returning early avoids opening a transaction when there is nothing to look up.
            if (!eventsGroupedByMachineId.Any()) return Enumerable.Empty<AutoDeployMachine>().ToList();

            var allMachineIds = eventsGroupedByMachineId.Select(m => m.MachineId).ToReferenceCollection();

            using var transaction = store.BeginTransaction(RetriableOperation.Delete | RetriableOperation.Select, "AutoDeployMachineFinder");
            return store.FullTableCache.ForReadingOnly.Get<DeploymentTarget>(transaction)
                .FilterByEnabled()
                .FilterByIds(allMachineIds)
                .Select(x => new AutoDeployMachine
                {
                    DeploymentTarget = x,
                    TriggeredByEvents = eventsGroupedByMachineId.First(m => m.MachineId == x.Id).Events
                })
                .ToList();
        }

        /// <summary>
        /// For each deployment completed in the window, the machine-state events inside that
        /// deployment's own span are checked. For a deployment whose events ran from AutoId 200 to
        /// 260, events in (200, 260] are checked, and only targets in that deployment's environment
        /// are kept.
        /// </summary>
        public IReadOnlyCollection<AutoDeployMachine> GetDeploymentTargetsThatTriggeredWhileDeploymentsInProgress(
            IQueryExecutor queryExecutor,
            long fromAutoId,
            long toAutoId)
        {
            var deploymentsThatHaveCompleted = GetDeploymentsThatHaveCompleted(queryExecutor, fromAutoId, toAutoId);

            if (deploymentsThatHaveCompleted.None())
            {
                log.Verbose("No deployments have completed since triggers were last processed.");
                return Enumerable.Empty<AutoDeployMachine>().ToList();
            }

            log.Verbose($"The {"deployment".Plural(deploymentsThatHaveCompleted.Count)} {string.Join(", ", deploymentsThatHaveCompleted.Select(d => d.Deployment.Name))} completed since triggers were last processed.");

            var allTriggeredMachines = new HashSet<AutoDeployMachine>();
            foreach (var deployment in deploymentsThatHaveCompleted)
            {
                // Deployments without an environment id are skipped, since the environment is what
                // links a target to the deployment.
                if (!string.IsNullOrEmpty(deployment.Deployment.EnvironmentId))
                {
                    // Each deployment triggers its own event query and cache read, so the cost
                    // grows with the number of completed deployments.
                    var triggeredMachines = GetDeploymentTargetsThatHaveTriggeredBetweenAutoIds(
                            queryExecutor,
                            deployment.StartAutoId,
                            deployment.EndAutoId)
                        .Where(autoDeployMachine => autoDeployMachine.DeploymentTarget.EnvironmentIds.Contains(deployment.Deployment.EnvironmentId));

                    foreach (var triggeredMachine in triggeredMachines)
                    {
                        allTriggeredMachines.Add(triggeredMachine);
                    }
                }
            }

            return allTriggeredMachines.ToList();
        }

        /// <summary>
        /// Calls the EventSourceDeployments stored procedure with the window bounds and projects
        /// each row into a deployment plus the AutoIds at which it started and ended.
        /// </summary>
        IReadOnlyCollection<DeploymentAndEventAutoIds> GetDeploymentsThatHaveCompleted(IQueryExecutor queryExecutor, long fromAutoId, long toAutoId)
        {
            var parameters = new CommandParameterValues { { "startId", fromAutoId }, { "endId", toAutoId } };
            parameters.CommandType = System.Data.CommandType.StoredProcedure;

            return queryExecutor.ExecuteReaderWithProjection("EventSourceDeployments", parameters, (mapper) =>
                {
                    var deployment = mapper.Map<Deployment>("Deployment");

                    var startAutoId = 0L;
                    // The casts expect non-null 64-bit values in StartAutoId and EndAutoId; a null
                    // value or a narrower column type would throw.
                    mapper.Read<long>(reader => startAutoId = (long)reader["StartAutoId"]);

                    var endAutoId = 0L;
                    mapper.Read<long>(reader => endAutoId = (long)reader["EndAutoId"]);

                    return new DeploymentAndEventAutoIds
                    {
                        Deployment = deployment,
                        StartAutoId = startAutoId,
                        EndAutoId = endAutoId
                    };
                })
                .ToList();
        }

        /// <summary>
        /// The lower bound is exclusive and the upper bound inclusive, matching the windows used by
        /// the lifecycle processor. A null bound leaves that side open.
        /// </summary>
        IReadOnlyCollection<Event> GetEventsBetweenAutoIds(
            IQueryExecutor queryExecutor,
            long? fromAutoId,
            long? toAutoId,
            params EventCategory[] eventCategories)
        {
            var builder = queryExecutor.Query<Event>()
                .Where("[Category] IN @categoryIds").Parameter("categoryIds", eventCategories);

            if (fromAutoId.HasValue)
                builder.Where("[AutoId] > @fromAutoId").Parameter("fromAutoId", fromAutoId);

            if (toAutoId.HasValue)
                builder.Where("[AutoId] <= @toAutoId").Parameter("toAutoId", toAutoId);

            return builder.ToList();
        }

        /// <summary>
        /// Private row shape that pairs a completed deployment with the event AutoIds where it
        /// started and ended.
        /// </summary>
        struct DeploymentAndEventAutoIds
        {
            public Deployment Deployment { get; set; }

            public long StartAutoId { get; set; }

            public long EndAutoId { get; set; }
        }
    }
}
