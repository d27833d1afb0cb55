/*
 * Builds space-scoped URI templates for action template endpoints: listing, usage, logos, search,
 * action updates and per-version lookups.
 */
using System;
using Octopus.Core.Spaces;

namespace CalvaDor.Web.Routes.Api
{
    public class ActionTemplateRoutes : SpaceScopedRoutes
    {
        public ActionTemplateRoutes(Lazy<ISpecificSpacePartition> spacePartition) : base(spacePartition)
        {
        }

        /// <summary>
        /// The {/id} expression adds a "/id" segment only when id is supplied, so this one template
        /// covers both the list and a single item; Index is the same template without it.
        /// </summary>
        public string Template => Route("actiontemplates{/id}{?skip,take,ids,partialName}");
        public string Index => Route("actiontemplates{?skip,take,ids,partialName}");

        public string Get => Route("actiontemplates/{id}");
        public string Usage => Route("actiontemplates/{id}/usage");

        public string Logo => Route("actiontemplates/{typeOrId}/logo{?cb}");
        public string VersionedLogo => Route("actiontemplates/{typeOrId}/versions/{version}/logo{?cb}");

        public string Search => Route("actiontemplates/search");
        
        public string ActionsUpdate => Route("actiontemplates/{id}/actionsUpdate");

        public string Versions => Route("actiontemplates/{id}/versions/{version}");
    }
}
