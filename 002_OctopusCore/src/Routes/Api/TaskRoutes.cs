/*
 * Holds the task API routes, from the filtered task list to per-task actions such as details,
 * cancel and rerun. Each property hands its relative template to RouteForApi on every read; query
 * variables in braces are added only when the caller supplies them.
 */
using System;
using CalvaDor.MessageContracts;
using Octopus.TinyTypes;

namespace Octopus.Core.Routes.Api
{
    public readonly struct TaskRoutes
    {
        public const string TaskRoutePrefix = "/tasks";

        readonly RouteBuilder routeBuilder;
        public TaskRoutes(RouteBuilder routeBuilder)
        {
            this.routeBuilder = routeBuilder;
        }

        /// <summary>
        /// Template and Index share one long query list; Template only adds the optional {/id}
        /// segment, so any filter added to one should be checked against the other.
        /// </summary>
        public string Template => routeBuilder.RouteForApi("tasks{/id}{?skip,active,environment,tenant,runbook,project,name,node,running,states,hasPendingInterruptions,hasWarningsOrErrors,take,ids,partialName,spaces,includeSystem,description,fromCompletedDate,toCompletedDate,fromQueueDate,toQueueDate,fromStartDate,toStartDate}");
        public string Index => routeBuilder.RouteForApi("tasks{?skip,active,environment,tenant,runbook,project,name,node,running,states,hasPendingInterruptions,hasWarningsOrErrors,take,ids,partialName,spaces,includeSystem,description,fromCompletedDate,toCompletedDate,fromQueueDate,toQueueDate,fromStartDate,toStartDate}");
        public string Get => routeBuilder.RouteForApi("tasks/{id}");
        /// <summary>
        /// verbose, tail and ranges are optional query values for the details view.
        /// </summary>
        public string Details => routeBuilder.RouteForApi("tasks/{id}/details{?verbose,tail,ranges}");
        public string StatusMessages => routeBuilder.RouteForApi("tasks/{id}/status/messages");
        public string Raw => routeBuilder.RouteForApi("tasks/{id}/raw");
        /// <summary>
        /// Uses its own shorter query list: skip, take, spaces and includeSystem.
        /// </summary>
        public string QueuedBehind => routeBuilder.RouteForApi("tasks/{id}/queued-behind{?skip,take,spaces,includeSystem}");
        /// <summary>
        /// Rerun puts the id after the action word, unlike Cancel, State, BlockedBy and Prioritize,
        /// which put it before.
        /// </summary>
        public string Rerun => routeBuilder.RouteForApi("tasks/rerun/{id}");
        public string Cancel => routeBuilder.RouteForApi("tasks/{id}/cancel");
        public string State => routeBuilder.RouteForApi("tasks/{id}/state");
        public string TaskTypes => routeBuilder.RouteForApi("tasks/tasktypes");
        public string BlockedBy => routeBuilder.RouteForApi("tasks/{id}/blockedby");
        public string Prioritize => routeBuilder.RouteForApi("tasks/{id}/prioritize");
    }
}
