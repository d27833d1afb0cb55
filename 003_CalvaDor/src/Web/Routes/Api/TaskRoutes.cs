/*
 * Task route templates resolved through MixedScopeRoutes.Route. Template and Index share one long
 * list of optional query filters, and the per-task actions hang off tasks/{id}.
 */
namespace CalvaDor.Web.Routes.Api
{
    public class TaskRoutes : MixedScopeRoutes
    {
        /// <summary>
        /// Holds the bare tasks path segment with a leading slash, kept apart from the templates
        /// below.
        /// </summary>
        public const string TaskRoutePrefix = "/tasks";

        public string Template
            =>
            Route("tasks{/id}{?skip,active,environment,tenant,project,name,node,running,states,hasPendingInterruptions,hasWarningsOrErrors,take,ids,partialName,spaces,includeSystem}");

        public string Index
            =>
            Route("tasks{?skip,active,environment,tenant,project,name,node,running,states,hasPendingInterruptions,hasWarningsOrErrors,take,ids,partialName,spaces,includeSystem}");

        public string Get => Route("tasks/{id}");

        /// <summary>
        /// Verbose and tail are optional query variables, added only when supplied.
        /// </summary>
        public string Details => Route("tasks/{id}/details{?verbose,tail}");

        public string Raw => Route("tasks/{id}/raw");

        public string QueuedBehind => Route("tasks/{id}/queued-behind{?skip,take,spaces,includeSystem}");

        // using non-standard routes for this action to avoid conflict with <base>/tasks/<id>
        public string Rerun => Route("tasks/rerun/{id}");

        public string Cancel => Route("tasks/{id}/cancel");

        public string State => Route("tasks/{id}/state");
        
        public string TaskTypes => Route("tasks/taskTypes");
    }
}
