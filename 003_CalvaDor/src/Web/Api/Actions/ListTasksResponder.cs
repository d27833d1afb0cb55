/*
 * Serves a paged, filterable list of server tasks, plus per-state totals, as JSON. Query-string
 * filters each add a condition to one ServerTask query, which is then sorted newest first, paged
 * and mapped to read-only task resources in a collection with links. A second raw SQL query then
 * counts tasks per state within the space partitions allowed by the injected filter, and writes
 * those counts into the collection's TotalCounts before it is returned. The totals ignore the list
 * filters, so they cover all tasks in the permitted spaces, not just the matching ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Nevermore;
using Octopus.Core.Extensions;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Resources;
using Octopus.Core.Spaces;
using Octopus.Data.Model;
using Octopus.Data.Resources;
using CalvaDor.Extensibility.HostServices.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;
using Nancy;

namespace CalvaDor.Web.Api.Actions
{ 
    public class ListTasksResponder : CustomQueryResponder<ListTasksResponder>
    {
        private readonly IRelationalTransaction transaction;
        private readonly RouteProvider routeProvider;
        /// <summary>
        /// Supplies both the SQL condition and the parameter values for the per-state count query;
        /// the two must be used together for that SQL to bind.
        /// </summary>
        private readonly SpacePartitionFilter<ServerTask> spacePartitionFilter;
        
        public ListTasksResponder(IRelationalTransaction transaction, SpacePartitionFilter<ServerTask> spacePartitionFilter, RouteProvider routeProvider)
        {
            this.transaction = transaction;
            this.spacePartitionFilter = spacePartitionFilter;
            this.routeProvider = routeProvider;
        }

        protected override Permission ActionLevelPermission => Permission.None;
        static readonly OctopusJsonRegistration<ResourceCollection<TaskResource>> resultRegistration = RegisterReturnedResponse<ResourceCollection<TaskResource>>(HttpStatusCode.OK);

        protected override IResponseProvider ExecuteRegistered()
        {
            var skip = QueryString<int>("skip", 0);
            var take = QueryString<int>("take", Options.ItemsPerPage);
            var environment = QueryString("environment");
            var project = QueryString("project");
            var name = QueryString("name");
            // These nullable flags mean no filter when null, while true and false each select a
            // different set of states below.
            var active = QueryString<bool?>("active", null);
            var node = QueryString("node");
            var running = QueryString<bool?>("running", null);
            var hasPendingInterruptions = QueryString<bool?>("hasPendingInterruptions", null);
            var hasWarningsOrErrors = QueryString<bool?>("hasWarningsOrErrors", null);
            var tenant = QueryString("tenant");
            var ids = QueryString("ids");
            var states = QueryString("states");
            
            // partialName is read directly from the request rather than through QueryString.
            var query = transaction.Query<ServerTask>().FilterModelsByIds(ids).SearchModelsByPartialName((string) Request.Query.partialName);

            // active=false keeps finished tasks (Canceled, Failed, Success, TimedOut); active=true
            // keeps Executing, Cancelling and Queued.
            if (active == false)
            {
                query.Where($"[{nameof(ServerTask.State)}] in ('{TaskState.Canceled}', '{TaskState.Failed}', '{TaskState.Success}', '{TaskState.TimedOut}')");
            }
            else if (active == true)
            {
                query.Where($"[{nameof(ServerTask.State)}] in ('{TaskState.Executing}','{TaskState.Cancelling}', '{TaskState.Queued}')");
            }
            
            // running differs from active only in where Queued falls: Queued counts as not
            // running, so running=false includes it and running=true keeps only Executing and
            // Cancelling.
            if (running == false)
            {
                query.Where($"[{nameof(ServerTask.State)}] in ('{TaskState.Canceled}', '{TaskState.Failed}', '{TaskState.Success}', '{TaskState.TimedOut}', '{TaskState.Queued}')");
            }
            else if (running == true)
            {
                query.Where($"[{nameof(ServerTask.State)}] in ('{TaskState.Executing}','{TaskState.Cancelling}')");
            }
            
            if (!string.IsNullOrWhiteSpace(states))
            {
                // Each comma-separated name is parsed into a TaskState; empty entries are dropped,
                // so "Queued,,Success" yields two states, while a name that is not a TaskState
                // makes Enum.Parse throw.
                var statesValue = states.Split(new char[] {','}, StringSplitOptions.RemoveEmptyEntries).Select(v => (TaskState) Enum.Parse(typeof(TaskState), v)).ToArray();
                query.Where(nameof(ServerTask.State), ArraySqlOperand.In, statesValue);
            }

            if (!string.IsNullOrWhiteSpace(name))
            {
                query.Where("[Name] = @taskName")
                    .Parameter("taskName", name);
            }

            if (!string.IsNullOrWhiteSpace(environment))
            {
                query.Where("[EnvironmentId] = @environmentId")
                    .Parameter("environmentId", environment);
            }

            if (!string.IsNullOrWhiteSpace(project))
            {
                query.Where("[ProjectId] = @projectId")
                    .Parameter("projectId", project);
            }

            if (!string.IsNullOrWhiteSpace(node))
            {
                query.Where("[ServerNodeId] = @nodeId")
                    .Parameter("nodeId", node);
            }

            // Giving hasPendingInterruptions, true or false, also limits results to Executing or
            // Queued tasks.
            if (hasPendingInterruptions.HasValue)
            {
                query.Where("[HasPendingInterruptions] = @hasPendingInterruptions")
                    .Parameter("hasPendingInterruptions", hasPendingInterruptions);
                query.Where($"[{nameof(ServerTask.State)}] in ('{TaskState.Executing}', '{TaskState.Queued}')");
            }

            if (hasWarningsOrErrors.HasValue)
            {
                query.Where("[HasWarningsOrErrors] = @hasWarningsOrErrors")
                    .Parameter("hasWarningsOrErrors", hasWarningsOrErrors);
            }

            if (!string.IsNullOrWhiteSpace(tenant))
            {
                query.Where("[TenantId] = @tenantId")
                    .Parameter("tenantId", tenant);
            }

            // Ordering by QueueTime and then Id, both descending, keeps tasks with equal queue
            // times in a fixed order so pages neither repeat nor skip tasks; total counts every
            // match before paging.
            var results = query
                .OrderByDescending("QueueTime")
                .ThenByDescending("Id")
                .ToList(skip, take, out var total);

            // Each ServerTask is mapped to a TaskResource in read-only API mode.
            var pagedCollection = new TaskResourceCollection(
                results.OfType<object>().Select(
                        model => ResourceMapper.ConvertTo<TaskResource>(model, ResourceMapperMode.ReadOnlyApi))
                    , LinkCollection
                        .Self(ResolveLink(Options.GetLinkTemplate(routeProvider), new
                        {
                            skip = (string) null, active = active, name = name, environment = environment, node = node, 
                            running = running
                        })).Add("Template", ResolveLink(Options.GetLinkTemplate(routeProvider), (object) null))
                        .Pagination((s, t) => ResolveLink(Options.GetLinkTemplate(routeProvider), (string) null, s, t), skip, take, total)
            )
            {
                // ItemsPerPage reports the requested take, not the number of items actually
                // returned.
                ItemsPerPage = take,
                TotalResults = total
            };

            // The partition filter's parameters are copied so the named placeholders in
            // FilterConditionString can be bound.
            var commandParameterValues = new CommandParameterValues();
            spacePartitionFilter.Parameters.ForEach(p => commandParameterValues.Add(p.Name, p.Value));

            // The inner select relabels Queued or Executing tasks with pending interruptions as
            // Interrupted, so each such task is counted once under Interrupted instead of under
            // its own state; e.g. three Executing tasks, one of them interrupted, give Executing 2
            // and Interrupted 1.
            transaction.ExecuteReader(
                $"SELECT State, " +
                " Count(*) AS Counter " +
                "FROM   (SELECT CASE " +
                " WHEN HasPendingInterruptions = 1 AND [State] IN ( 'Queued', 'Executing' ) " +
                " THEN 'Interrupted' " +
                " ELSE [State] " +
                "END AS State, " +
                " SpaceId " +
                " FROM ServerTask) AS _ " +
                $"WHERE {spacePartitionFilter.FilterConditionString()}" +
                " GROUP BY State",
                commandParameterValues,
                reader =>
                {
                    while (reader.Read())
                    {
                        // Each row overwrites the seeded zero for its state; a state name not
                        // seeded in the constructor is added as a new key.
                        pagedCollection.TotalCounts[reader.GetString(0)] = reader.GetInt32(1);
                    }
                });

            return resultRegistration.ReturnOctopusJson(this,
                pagedCollection);
        }

        /// <summary>
        /// Extends the standard resource collection with a TotalCounts map that is serialized along
        /// with the page.
        /// </summary>
        private class TaskResourceCollection : ResourceCollection<TaskResource>
        {
            public TaskResourceCollection(IEnumerable<TaskResource> items, LinkCollection links)
                : base(items, links)
            {
                // Every listed state starts at 0 so it still appears in the JSON when no task has
                // it; the count query returns rows only for states that occur.
                TotalCounts = 
                    new Dictionary<string, int>
                    {
                        { TaskState.Canceled.ToString(), 0 }, 
                        { TaskState.Cancelling.ToString(), 0 },
                        { TaskState.Executing.ToString(), 0 },
                        { TaskState.Failed.ToString(), 0 },
                        { TaskState.Queued.ToString(), 0 },
                        { TaskState.Success.ToString(), 0 },
                        { TaskState.TimedOut.ToString(), 0 },
                        { "Interrupted", 0 }
                    };
            }

            /// <summary>
            /// Order 8 fixes where TotalCounts appears among the serialized properties.
            /// </summary>
            [JsonProperty(Order = 8)]
            public Dictionary<string, int> TotalCounts { get; set; }
        }
    }
}
