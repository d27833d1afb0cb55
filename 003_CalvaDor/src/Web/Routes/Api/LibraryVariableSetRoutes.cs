/*
 * Builds space-scoped library variable set templates.
 */
using System;
using Octopus.Core.Spaces;

namespace CalvaDor.Web.Routes.Api
{
    public class LibraryVariableSetRoutes : SpaceScopedRoutes
    {
        public LibraryVariableSetRoutes(Lazy<ISpecificSpacePartition> spacePartition) : base(spacePartition)
        {
        }

        /// <summary>
        /// contentType is a query filter shared by Template and Index; Template only adds the
        /// optional {/id} segment.
        /// </summary>
        public string Template => Route("libraryvariablesets{/id}{?skip,contentType,take,ids,partialName}");
        public string Index => Route("libraryvariablesets{?skip,contentType,take,ids,partialName}");

        public string Get => Route("libraryvariablesets/{id}");
    }
}
