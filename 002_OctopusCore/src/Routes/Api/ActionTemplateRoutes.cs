
/*
 * Supplies URI templates for action template endpoints, all resolved through the injected builder,
 * so a space-scoped builder puts its space id right after ~/api. The {…} placeholders and {?…}
 * query expansions are left unexpanded for callers to fill.
 */
namespace Octopus.Core.Routes.Api
{
    public readonly struct ActionTemplateRoutes
    {
        private readonly RouteBuilder routeBuilder;

        public ActionTemplateRoutes(RouteBuilder routeBuilder)
        {
            this.routeBuilder = routeBuilder;
        }

        /// <summary>
        /// With no id, the optional {/id} drops out and this matches Index; with an id it becomes
        /// the single-template path plus any query options.
        /// </summary>
        public string Template => routeBuilder.RouteForApi("actiontemplates{/id}{?skip,take,ids,partialName,isCommunityActionTemplate}");
        public string Index => routeBuilder.RouteForApi("actiontemplates{?skip,take,ids,partialName,isCommunityActionTemplate}");
        public string Get => routeBuilder.RouteForApi("actiontemplates/{id}");
        public string Usage => routeBuilder.RouteForApi("actiontemplates/{id}/usage{?branch,withUpdates,project,process}");
        /// <summary>
        /// {typeOrId} takes either value in the same segment, and the optional query expansion
        /// leaves the logo path itself unchanged.
        /// </summary>
        public string Logo => routeBuilder.RouteForApi("actiontemplates/{typeOrId}/logo{?cb}");
        /// <summary>
        /// Adds a {version} segment before logo, so both {typeOrId} and {version} must be supplied.
        /// </summary>
        public string VersionedLogo => routeBuilder.RouteForApi("actiontemplates/{typeOrId}/versions/{version}/logo{?cb}");
        public string Search => routeBuilder.RouteForApi("actiontemplates/search{?type}");
        public string ActionsUpdate => routeBuilder.RouteForApi("actiontemplates/{id}/actionsUpdate");
        /// <summary>
        /// Extends the actionsUpdate path above with /bulk, so a change to that base path applies
        /// to both.
        /// </summary>
        public string ActionsBulkUpdate => routeBuilder.RouteForApi("actiontemplates/{id}/actionsUpdate/bulk");
        public string Versions => routeBuilder.RouteForApi("actiontemplates/{id}/versions/{version}");
        public string GetCategories => routeBuilder.RouteForApi("actiontemplates/categories");
    }
}
