/*
 * Registers the projects and channels that point at a Lifecycle, each through an exact match of
 * their LifecycleId column against the lifecycle's Id.
 */
using Nevermore;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence.Deletion;

namespace Octopus.Core.Persistence.Indexes.Relationships
{
    public class LifecycleRelationships : IContributeRelationships
    {
        public void ContributeRelationships(IHaveRelationships relationships)
        {
            relationships.AddRelationship<Lifecycle, Project>(
                RelationshipIdentifier.ProjectToLifecycle,
                (lifecycle, query) => query.Where("[LifecycleId] = @docId").Parameter("docId", lifecycle.Id));

            // Uses the same column name and parameter as the project query; only the dependent
            // type differs.
            relationships.AddRelationship<Lifecycle, Channel>(
                RelationshipIdentifier.ChannelToLifecycle,
                (lifecycle, query) => query.Where("[LifecycleId] = @docId").Parameter("docId", lifecycle.Id));
        }
    }
}
