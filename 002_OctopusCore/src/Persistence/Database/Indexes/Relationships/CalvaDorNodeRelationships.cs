using Octopus.Core.Model.Clustering;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence.Database.Deletion;

namespace Octopus.Core.Persistence.Database.Indexes.Relationships
{
    public partial class CalvaDorNodeRelationships : IContributeRelationships
    {
        public void ContributeRelationships(IHaveRelationships relationships)
        {
            relationships
                .AddRelationship<CalvaDorNode, ServerTask>(RelationshipIdentifier.CalvaDorNodeToRunningServerTask, Query);
            relationships
                .AddRelationship<CalvaDorNode, CalvaDorNodeStatus>(RelationshipIdentifier.CalvaDorNodeToCalvaDorNodeStatus, Query);
        }
        
        /// <summary>
        /// Status rows belong to a node when CalvaDorNodeId matches the node's id. This filter
        /// is shared through a method instead of being written inline.
        /// </summary>
        private IQueryable<CalvaDorNodeStatus> Query(CalvaDorNode node, IQueryable<CalvaDorNodeStatus> query) =>
            query.Where(nodeStatus => nodeStatus.CalvaDorNodeId == node.Id);
    }
}
