/*
 * Registers artifacts and interruptions as linked to a server task. Artifacts are matched through
 * a typed expression on ServerTaskId. Interruptions are matched through a raw SQL filter on the
 * TaskId column, with the task Id as the parameter.
 */
using Nevermore;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Persistence.Deletion;

namespace Octopus.Core.Persistence.Indexes.Relationships
{
    public class ServerTaskRelationships : IContributeRelationships
    {
        public void ContributeRelationships(IHaveRelationships relationships)
        {
            relationships
                .AddRelationship<ServerTask, Artifact>(RelationshipIdentifier.ServerTaskToArtifact,
                    (task, query) => query.Where(a => a.ServerTaskId == task.Id))
                .AddRelationship<ServerTask, Interruption>(RelationshipIdentifier.InterruptionToTask,
                    (task, query) => query.Where("[TaskId] = @docId").Parameter("docId", task.Id));
        }
    }
}
