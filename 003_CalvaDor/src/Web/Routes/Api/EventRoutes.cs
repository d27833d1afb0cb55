/*
 * Builds event templates through MixedScopeRoutes, so each goes to SpaceScopedRouteBuilder with
 * the "~/api" root rather than through a space partition.
 */
using System;
using Octopus.Core.Spaces;

namespace CalvaDor.Web.Routes.Api
{
    public class EventRoutes : MixedScopeRoutes
    {
        /// <summary>
        /// The query list includes spaces and includeSystem alongside the entity filters; Index
        /// repeats it exactly, only without {/id}.
        /// </summary>
        public string Template => Route("events{/id}{?skip,regarding,regardingAny,user,users,projects,environments,eventGroups,eventCategories,eventAgents,tags,tenants,from,to,internal,fromAutoId,toAutoId,documentTypes,asCsv,take,ids,spaces,includeSystem}");
        public string Index => Route("events{?skip,regarding,regardingAny,user,users,projects,environments,eventGroups,eventCategories,eventAgents,tags,tenants,from,to,internal,fromAutoId,toAutoId,documentTypes,asCsv,take,ids,spaces,includeSystem}");

        public string Get => Route("events/{id}");
        public string GetCategories => Route("events/categories{?appliesTo}");
        public string GetAgents => Route("events/agents");
        public string GetGroups => Route("events/groups{?appliesTo}");
        public string GetDocumentTypes => Route("events/documenttypes");
    }
}
