/*
 * Builds space-scoped URI templates for artifacts, covering list filters and per-artifact content.
 */
using System;
using Octopus.Core.Spaces;

namespace CalvaDor.Web.Routes.Api
{
    public class ArtifactRoutes : SpaceScopedRoutes
    {
        public ArtifactRoutes(Lazy<ISpecificSpacePartition> spacePartition) : base(spacePartition)
        {
        }

        public string Template => Route("artifacts{/id}{?skip,take,regarding,ids,partialName,order}");
        public string Index => Route("artifacts{?skip,take,regarding,ids,partialName,order}");

        public string Get => Route("artifacts/{id}");
        /// <summary>
        /// The optional {/filename} segment lets the content route either carry a file name or end
        /// at "content".
        /// </summary>
        public string GetContent => Route("artifacts/{id}/content{/filename}");
    }
}
