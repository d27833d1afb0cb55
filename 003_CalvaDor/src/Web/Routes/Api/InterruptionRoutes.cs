/*
 * Builds space-scoped interruption templates with regarding and pendingOnly filters, plus submit
 * and responsible routes per id.
 */
using System;
using Octopus.Core.Spaces;

namespace CalvaDor.Web.Routes.Api
{
    public class InterruptionRoutes : SpaceScopedRoutes
    {
        public InterruptionRoutes(Lazy<ISpecificSpacePartition> spacePartition) : base(spacePartition)
        {
        }

        public string Template => Route("interruptions{/id}{?skip,take,regarding,pendingOnly,ids}");
        public string Index => Route("interruptions{?skip,take,regarding,pendingOnly,ids}");

        public string Get => Route("interruptions/{id}");
        public string Submit => Route("interruptions/{id}/submit");
        public string Responsible => Route("interruptions/{id}/responsible");
    }
}
