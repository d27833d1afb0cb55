/*
 * Registers three lookups from a server task to the artifacts, interruptions and approvals that
 * store its Id, each by narrowing the query it is given to rows whose task column equals task.Id.
 */
using System.Linq;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence.Database.Deletion;
using CalvaDor.MessageContracts.Features.Approvals;
using CalvaDor.MessageContracts.Features.ServerTasks;
using Octopus.Core.Model.ServerTaskApproval;

namespace Octopus.Core.Persistence.Database.Indexes.Relationships
{
    public class ServerTaskRelationships : IContributeRelationships
    {
        public void ContributeRelationships(IHaveRelationships relationships)
        {
            relationships.AddRelationship<ServerTask, Artifact>(RelationshipIdentifier.ServerTaskToArtifact,
                (task, q) => q.Where(a => a.ServerTaskId == task.Id));

            relationships.AddRelationship<ServerTask, Interruption>(RelationshipIdentifier.InterruptionToTask,
                (task, q) => q.Where(i => i.TaskId == task.Id));

            // task.Id is converted with ToServerTaskId so it matches the type of the approval's
            // ServerTaskId.
            relationships.AddRelationship<ServerTask, Octopus.Core.Model.ServerTaskApproval.ServerTaskApproval, ServerTaskApprovalId>(RelationshipIdentifier.ServerTaskToServerTaskApproval,
                (task, q) => q.Where(s => s.ServerTaskId == task.Id.ToServerTaskId()));
        }
    }
}
