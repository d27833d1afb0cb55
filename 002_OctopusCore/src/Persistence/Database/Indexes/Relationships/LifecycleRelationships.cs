/*
 * Registers links from a lifecycle to the projects and channels that use it, found by their
 * LifecycleId.
 */
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence.Database.Deletion;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Persistence.Database.Indexes.Relationships
{
    public class LifecycleRelationships : IContributeRelationships
    {
        public void ContributeRelationships(IHaveRelationships relationships)
        {
            // Projects compare LifecycleId with the lifecycle id directly, while channels compare
            // it with ToLifecycleIdOrName of that id, so the two filters use different id types.
            relationships
                .AddRelationship<LifecycleBase, Project>(
                    RelationshipIdentifier.ProjectToLifecycle,
                    (lifecycle, query) => query.Where(project => project.LifecycleId == lifecycle.Id)
                )
                .AddRelationship<LifecycleBase, Channel>(
                    RelationshipIdentifier.ChannelToLifecycle,
                    (lifecycle, query) => query.Where(channel => channel.LifecycleId == lifecycle.Id.ToLifecycleIdOrName()));
        }
    }
}
