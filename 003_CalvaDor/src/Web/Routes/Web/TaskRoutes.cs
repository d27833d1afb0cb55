/*
 * Builds the route that shows one task by id, through a base class constructed from all space
 * partitions.
 */
using Octopus.Core.Spaces;

namespace CalvaDor.Web.Routes.Web
{
    public class TaskRoutes : MixedScopedRoutes
    {
        public TaskRoutes(IAllSpacePartitions spacePartitions) : base(spacePartitions)
        {
        }

        public string Show => Route("tasks/{id}");
    }
}
