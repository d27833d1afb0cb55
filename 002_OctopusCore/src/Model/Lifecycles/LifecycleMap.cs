/*
 * Maps lifecycles with Name and SpaceId columns, and a unique constraint that rejects a duplicate
 * lifecycle name within one space.
 */
using Nevermore.Mapping;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Model.Lifecycles
{
    public class LifecycleMap : DocumentMap<Lifecycle>
    {
        public LifecycleMap()
        {
            Column(m => m.Name);
            Column(m => m.SpaceId);

            Unique("LifecycleUniqueNamePerSpace", new[] {"Name", "SpaceId"}, "A lifecycle with this name already exists. Please choose a different name.");
        }
    }
}
