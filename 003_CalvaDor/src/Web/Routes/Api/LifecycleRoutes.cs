/*
 * Builds space-scoped lifecycle templates, including per-lifecycle preview and projects routes.
 */
using System;
using Octopus.Core.Spaces;

namespace CalvaDor.Web.Routes.Api
{
    public class LifecycleRoutes : SpaceScopedRoutes
    {
        public LifecycleRoutes(Lazy<ISpecificSpacePartition> spacePartition) : base(spacePartition)
        {
        }

        /// <summary>
        /// {/id} makes the id segment optional, so this template also expands to the plain list.
        /// </summary>
        public string Template => Route("lifecycles{/id}{?skip,take,ids,partialName}");
        public string Index => Route("lifecycles{?skip,take,ids,partialName}");

        public string Get => Route("lifecycles/{id}");
        public string Preview => Route("lifecycles/{id}/preview");
        public string Projects => Route("lifecycles/{id}/projects");
    }
}
