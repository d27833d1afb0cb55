/*
 * Builds space-scoped proxy templates for listing, partial-name search and single lookup.
 */
using System;
using Octopus.Core.Spaces;

namespace CalvaDor.Web.Routes.Api
{
    public class ProxyRoutes : SpaceScopedRoutes
    {
        public ProxyRoutes(Lazy<ISpecificSpacePartition> spacePartition) : base(spacePartition)
        {
        }

        /// <summary>
        /// Index is this template without the {/id} segment.
        /// </summary>
        public string Template => Route("proxies{/id}{?skip,take,ids,partialName}");
        public string Index => Route("proxies{?skip,take,ids,partialName}");

        public string Get => Route("proxies/{id}");
    }
}
