/*
 * Finds the machines that raised events in the MachineUnavailableForDeployment group and pairs
 * each machine with the events it raised. One path reads events inside an AutoId window, groups
 * them by related machine id and loads the machines in batches. The other path calls the
 * EventSourceDeployments stored procedure for successful deployments in a date range. It reruns
 * the window search over each deployment's event AutoIds and keeps only machines in that
 * deployment's environment.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Nevermore;
using Octopus.Core.Model.AutoDeploy;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Projects;
using Octopus.Shared.Util;
using System.Data.SqlClient;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Tenants;

namespace CalvaDor.Schedules.AutoDeployments
{
    public class MachineFinder
    {
        readonly IRelationalTransaction transaction;

        public MachineFinder(IRelationalTransaction transaction)
        {
            this.transaction = transaction;
        }

        public IEnumerable<AutoDeployMachine> GetMachinesThatHaveTriggeredBetweenAutoIds(long? fromAutoId, long? toAutoId)
        {
            // The categories come from the event group and are matched with an IN filter.
            var events = GetEventsBetweenAutoIds(fromAutoId, toAutoId, EventGroup.MachineUnavailableForDeployment.GetCategories().ToArray());
            return GetMachinesThatHaveTriggered(events);
        }

        IEnumerable<AutoDeployMachine> GetMachinesThatHaveTriggered(IEnumerable<Event> events)
        {
            // Events with no related machine id group under a blank key, and that group is
            // discarded.
            var eventsGroupedByMachineId = events
                .GroupBy(@event => @event.GetRelatedMachineIdOrDefault())
                .Select(grouping => new {MachineId = grouping.Key, Events = grouping.ToHashSet()})
                .Where(x => !string.IsNullOrWhiteSpace(x.MachineId))
                .ToList();

            // Returns early so no machine query runs for an empty id list.
            if (!eventsGroupedByMachineId.Any())
                return Enumerable.Empty<AutoDeployMachine>();

            // Each loaded machine gets the events grouped under its id. Ids that load no machine
            // produce no entry.
            return GetMachinesFromIds(eventsGroupedByMachineId.Select(m => m.MachineId))
                .Select(x => new AutoDeployMachine
                {
                    Machine = x,
                    TriggeredByEvents = eventsGroupedByMachineId.First(m => m.MachineId == x.Id).Events
                })
                .ToList();
        }

        /// <summary>
        /// The window search runs once per successful deployment, so a deployment list of n items
        /// issues n event queries.
        /// </summary>
        public IEnumerable<AutoDeployMachine> GetMachinesThatTriggeredWhileDeploymentsInProgress(DateTimeOffset? fromDate, DateTimeOffset toDate)
        {
            var successfulDeployments = GetSuccessfulDeployments(fromDate, toDate);

            // Duplicates across deployments collapse only as far as AutoDeployMachine's equality
            // allows.
            var result = new HashSet<AutoDeployMachine>();
            foreach (var successfulDeployment in successfulDeployments)
            {
                // Deployments without an environment cannot be matched to machines, so they are
                // skipped.
                if (string.IsNullOrEmpty(successfulDeployment.Deployment.EnvironmentId))
                    continue;

                var machinesInEnvironment = GetMachinesThatHaveTriggeredBetweenAutoIds(successfulDeployment.StartAutoId, successfulDeployment.EndAutoId)
                    .Where(autoDeployMachine => autoDeployMachine.Machine.EnvironmentIds.Contains(successfulDeployment.Deployment.EnvironmentId));

                foreach (var machine in machinesInEnvironment)
                    result.Add(machine);
            }
            return result;
        }

        IEnumerable<DeploymentAndEventAutoIds> GetSuccessfulDeployments(DateTimeOffset? fromDate, DateTimeOffset? toDate)
        {
            // Null bounds widen to the full range. For example, a null fromDate becomes
            // DateTimeOffset.MinValue.
            var parameters = new CommandParameters
            {
                {"fromDate", fromDate ?? DateTimeOffset.MinValue},
                {"toDate", toDate ?? DateTimeOffset.MaxValue},
            };
            parameters.CommandType = CommandType.StoredProcedure;

            return transaction.ExecuteReaderWithProjection("EventSourceDeployments", parameters, mapper =>
            {
                var deployment = mapper.Map<Deployment>("Deployment");
                long startAutoId = 0;
                // Each projected row also carries the event AutoId window for its deployment,
                // which is read into startAutoId and endAutoId.
                mapper.Read<long>(reader => startAutoId = (long) reader["StartAutoId"]);
                long endAutoId = 0;
                mapper.Read<long>(reader => endAutoId = (long) reader["EndAutoId"]);

                return new DeploymentAndEventAutoIds
                {
                    Deployment = deployment,
                    StartAutoId = startAutoId,
                    EndAutoId = endAutoId
                };
            });
        }

        IEnumerable<Event> GetEventsBetweenAutoIds(long? fromAutoId, long? toAutoId, params EventCategory[] eventCategories)
        {
            // Streams the rows instead of buffering them into a list.
            return GetEventsBetweenAutoIdsQuery(fromAutoId, toAutoId, eventCategories).Stream();
        }

        IQueryBuilder<Event> GetEventsBetweenAutoIdsQuery(long? fromAutoId, long? toAutoId, params EventCategory[] eventCategories)
        {
            var eventQuery = transaction.Query<Event>()
                .Where("[Category] IN @categoryIds")
                .Parameter("categoryIds", eventCategories);

            // The lower bound is exclusive and the upper bound inclusive. For example, from 100 to
            // 200 reads AutoIds 101 through 200, so back-to-back windows never overlap.
            if (fromAutoId.HasValue)
                eventQuery.Where("[AutoId] > @fromAutoId").Parameter("fromAutoId", fromAutoId);
            if (toAutoId.HasValue)
                eventQuery.Where("[AutoId] <= @toAutoId").Parameter("toAutoId", toAutoId);

            return eventQuery;
        }

        public List<Machine> GetMachinesFromIds(IEnumerable<string> machineIds)
        {
            var results = new List<Machine>();

            // Caps each IN list at 500 ids. For example, 1,200 ids run three queries of 500, 500
            // and 200.
            foreach (var idBatch in machineIds.BatchWithBlockSize(500))
            {
                var machines = transaction.Query<Machine>()
                    .Where("[Id] IN @ids")
                    .Parameter("ids", idBatch)
                    .OrderBy("Name").ToList();
                // The Name ordering holds only within a batch. AddRangeUnique keeps a machine from
                // being added twice across batches.
                results.AddRangeUnique(machines);
            }

            return results;
        }

        protected struct DeploymentAndEventAutoIds
        {
            public Deployment Deployment { get; set; }
            public long StartAutoId { get; set; }
            public long EndAutoId { get; set; }
        }
    }
}
