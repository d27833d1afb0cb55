/*
 * Registers two kinds of document that depend on a CalvaDorNode: the server tasks the node is
 * running and the node's status records. Both calls pass the same method name, Query, and C#
 * overload resolution picks the one that matches the dependent type.
 */
using System.Linq;
using Nevermore;
using Octopus.Core.Model.Clustering;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence.Deletion;
using Octopus.Core.Resources;

namespace Octopus.Core.Persistence.Indexes.Relationships
{
    public class CalvaDorNodeRelationships : IContributeRelationships
    {
        public void ContributeRelationships(IHaveRelationships relationships)
        {
            // Both registrations pass the method group Query; the overload is picked by the
            // dependent type, ServerTask or CalvaDorNodeStatus.
            relationships.AddRelationship<CalvaDorNode, ServerTask>(RelationshipIdentifier.CalvaDorNodeToRunningServerTask, Query);
            relationships.AddRelationship<CalvaDorNode, CalvaDorNodeStatus>(RelationshipIdentifier.CalvaDorNodeToCalvaDorNodeStatus, Query);
        }

        /// <summary>
        /// Keeps tasks whose ServerNodeId is this node's Id and whose State is in
        /// TaskStates.Running. A task that ran on the node and has finished does not match.
        /// </summary>
        static Nevermore.IQueryBuilder<ServerTask> Query(CalvaDorNode node, Nevermore.IQueryBuilder<ServerTask> query)
        {
            return query.Where(task => task.ServerNodeId == node.Id).Where(task => TaskStates.Running.Contains(task.State));
        }

        /// <summary>
        /// Matches status records on CalvaDorNodeId alone, so every status row for the node counts.
        /// </summary>
        Nevermore.IQueryBuilder<CalvaDorNodeStatus> Query(CalvaDorNode node, Nevermore.IQueryBuilder<CalvaDorNodeStatus> query)
        {
            return query.Where(nodeStatus => nodeStatus.CalvaDorNodeId == node.Id);
        }
    }
}
