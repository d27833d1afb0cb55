/*
 * Maps ProjectGroup documents and keeps group names unique within each space.
 */
using Nevermore.Mapping;

namespace Octopus.Core.Model.Projects
{
    public class ProjectGroupMap : DocumentMap<ProjectGroup>
    {
        public ProjectGroupMap()
        {
            Column(m => m.Name);
            Column(m => m.SpaceId);

            Unique("ProjectGroupUniqueNamePerSpace", new[] {"Name", "SpaceId"}, "A project group with this name already exists. Please choose a different name.");
        }
    }
}
