/*
 * Narrows a server task query to tasks whose ServerNodeId is the node's id and whose state is in
 * ServerTaskStates.Running.
 */
using Octopus.Core.Model.Clustering;
using Octopus.Core.Model.ServerTasks;

namespace Octopus.Core.Persistence.Database.Indexes.Relationships
{
    public partial class CalvaDorNodeRelationships
    {
        /// <summary>
        /// Only adds a filter to the given query; nothing runs until the caller enumerates it.
        /// </summary>
        private IQueryable<ServerTask> Query(CalvaDorNode node, IQueryable<ServerTask> query) =>
            query.Where(task => task.ServerNodeId == node.Id && ServerTaskStates.Running.Contains(task.State));
    }
}
