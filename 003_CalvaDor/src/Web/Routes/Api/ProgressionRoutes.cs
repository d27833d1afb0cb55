/*
 * Builds the single space-scoped progression route, addressed by id with no query values.
 */
using System;
using Octopus.Core.Spaces;

namespace CalvaDor.Web.Routes.Api
{
    public class ProgressionRoutes : SpaceScopedRoutes
    {
        public ProgressionRoutes(Lazy<ISpecificSpacePartition> spacePartition) : base(spacePartition)
        {
        }

        public string Get => Route("progression/{id}");
    }
}
