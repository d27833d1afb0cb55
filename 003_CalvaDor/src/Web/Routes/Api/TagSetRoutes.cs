/*
 * Tag set routes inside the current space, including a fixed tagsets/sortorder route alongside the
 * {id} routes.
 */
using System;
using Octopus.Core.Spaces;

namespace CalvaDor.Web.Routes.Api
{
    public class TagSetRoutes : SpaceScopedRoutes
    {
        public TagSetRoutes(Lazy<ISpecificSpacePartition> spacePartition) : base(spacePartition)
        {
        }

        /// <summary>
        /// The optional {/id} lets one template serve both list and item URLs.
        /// </summary>
        public string Template => Route("tagsets{/id}{?skip,take,ids,partialName}");

        public string Get => Route("tagsets/{id}");

        public string Index => Route("tagsets{?skip,take,ids,partialName}");

        public string SortOrder => Route("tagsets/sortorder");
    }
}
