/*
 * Maps worker pools to storage with ids using the WorkerPools prefix and stores name, sort order,
 * default flag and space as columns. Duplicate pool names within one space are rejected.
 */
using Nevermore.Mapping;

namespace Octopus.Core.Model.WorkerPools
{
    public class WorkerPoolMap : DocumentMap<WorkerPool>
    {
        public WorkerPoolMap()
        {
            IdPrefix = "WorkerPools";
            Column(m => m.Name);
            Column(m => m.SortOrder);
            Column(m => m.IsDefault);
            Column(m => m.SpaceId);
            Unique("WorkerPoolNameUniquePerSpace", new[] { "Name", "SpaceId" },
                "A worker pool with this name already exists. Please choose a different name.");
        }
    }
}
