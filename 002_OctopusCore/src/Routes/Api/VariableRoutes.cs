/*
 * Holds the variable API routes: fetching sets by id, scope values for an owner, variable names, a
 * preview and a non-printable characters check.
 */
using CalvaDor.MessageContracts;
using Octopus.TinyTypes;

namespace Octopus.Core.Routes.Api
{
    public readonly struct VariableRoutes
    {
        readonly RouteBuilder routeBuilder;
        public VariableRoutes(RouteBuilder routeBuilder)
        {
            this.routeBuilder = routeBuilder;
        }

        public string Template => routeBuilder.RouteForApi("variables{/id}{?ids}");
        public string Get => routeBuilder.RouteForApi("variables/{id}");
        /// <summary>
        /// Filled with an {ownerId} instead of an {id}.
        /// </summary>
        public string ScopeValues => routeBuilder.RouteForApi("variables/scope-values/{ownerId}");
        public string Names => routeBuilder.RouteForApi("variables/names{?project,runbook,projectEnvironmentsFilter,gitRef}");
        /// <summary>
        /// Every query value is optional, so a preview can be narrowed by project or runbook down
        /// to a single machine, role or gitRef.
        /// </summary>
        public string Preview => routeBuilder.RouteForApi("variables/preview{?project,runbook,environment,channel,tenant,action,machine,role,gitRef}");
        public string NonPrintableChars => routeBuilder.RouteForApi("variables/nonPrintableChars");
    }
}
