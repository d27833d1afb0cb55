/*
 * Maps Channel documents, giving their ids the Channels prefix and storing project, lifecycle,
 * name, tenant tags and space as columns.
 */
using Nevermore.Mapping;

namespace Octopus.Core.Model.Projects
{
    public class ChannelMap : DocumentMap<Channel>
    {
        public ChannelMap()
        {
            IdPrefix = "Channels";

            Column(m => m.ProjectId);
            Column(m => m.LifecycleId);
            Column(m => m.Name);
            Column(m => m.TenantTags);
            Column(m => m.SpaceId);

            // A name may repeat across projects or spaces, but not within the same project and
            // space.
            Unique("UQ_ChannelUniqueNamePerProjectPerSpace", new[] { "Name", "ProjectId", "SpaceId" }, "A channel with this name already exists for this project. Please choose a different name.");
        }
    }
}
