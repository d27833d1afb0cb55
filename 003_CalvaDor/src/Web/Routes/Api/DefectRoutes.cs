/*
 * Builds space-scoped defect routes belonging to a release id.
 */
using System;
using Octopus.Core.Spaces;

namespace CalvaDor.Web.Routes.Api
{
    public class DefectRoutes : SpaceScopedRoutes
    {
        public DefectRoutes(Lazy<ISpecificSpacePartition> spacePartition) : base(spacePartition)
        {
        }

        public string Index => Route("releases/{id}/defects");
        /// <summary>
        /// Report expands to exactly the same string as Index; only the property name tells the two
        /// apart.
        /// </summary>
        public string Report => Route("releases/{id}/defects");
        public string Resolve => Route("releases/{id}/defects/resolve");
    }
}
