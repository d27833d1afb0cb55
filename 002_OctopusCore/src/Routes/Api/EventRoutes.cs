/*
 * Builds audit event API route templates for querying events with many optional filters, fetching
 * one event, listing the lookup data used to filter, and browsing or fetching archived event
 * files.
 */
namespace Octopus.Core.Routes.Api
{
    public readonly struct EventRoutes
    {
        readonly RouteBuilder routeBuilder;

        public EventRoutes(RouteBuilder routeBuilder) => this.routeBuilder = routeBuilder;

        /// <summary>
        /// Template and Index share the same query variable list in the same order. If one list is
        /// edited, the other needs the same change.
        /// </summary>
        public string Template => routeBuilder.RouteForApi($"events{{/id}}{{?skip,regarding,regardingAny,user,users,projects,projectGroups,environments,eventGroups,eventCategories,eventAgents,tags,tenants,from,to,internal,fromAutoId,toAutoId,documentTypes,asCsv,take,ids,spaces,includeSystem,excludeDifference}}");

        //We can not share the query string with Template, as HAL does not fill out the templated query string
        public string Index => routeBuilder.RouteForApi($"events{{?skip,regarding,regardingAny,user,users,projects,projectGroups,environments,eventGroups,eventCategories,eventAgents,tags,tenants,from,to,internal,fromAutoId,toAutoId,documentTypes,asCsv,take,ids,spaces,includeSystem,excludeDifference}}");

        public string Get => routeBuilder.RouteForApi("events/{id}");

        /// <summary>
        /// appliesTo is the only optional filter on categories, and GetGroups uses the same
        /// variable.
        /// </summary>
        public string GetCategories => routeBuilder.RouteForApi("events/categories{?appliesTo}");
        
        public string GetAgents => routeBuilder.RouteForApi("events/agents");

        public string GetGroups => routeBuilder.RouteForApi("events/groups{?appliesTo}");

        public string GetDocumentTypes => routeBuilder.RouteForApi("events/documenttypes");

        /// <summary>
        /// Archived files are paged with skip and take.
        /// </summary>
        public string GetArchivedEventFiles => routeBuilder.RouteForApi("events/archives{?skip,take}");

        /// <summary>
        /// Archive files are addressed by a fileName variable, not by an id.
        /// </summary>
        public string SelfArchivedEventFile => routeBuilder.RouteForApi("events/archives/{fileName}");
    }
}
