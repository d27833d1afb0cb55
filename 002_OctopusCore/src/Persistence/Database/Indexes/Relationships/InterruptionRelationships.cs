/*
 * Registers two links from an interruption to the records that hang off it, Argo CD application
 * sync entries and pull request entries, each found by filtering on InterruptionId.
 */
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence.Database.Deletion;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace Octopus.Core.Persistence.Database.Indexes.Relationships
{
    public class InterruptionRelationships : IContributeRelationships
    {
        public void ContributeRelationships(IHaveRelationships relationships)
        {
            // Both links name the dependent's id type as a third type argument, and InterruptionId
            // is compared with interruption.Id directly, without conversion.
            relationships
                .AddRelationship<Interruption, InterruptionArgoCDApplicationSync, InterruptionArgoCDApplicationSyncId>(
                    RelationshipIdentifier.InterruptionArgoCDApplicationSyncToInterruption,
                    (interruption, query) => query.Where(a => a.InterruptionId == interruption.Id)
                )
                .AddRelationship<Interruption, InterruptionPullRequest, InterruptionPullRequestId>(
                    RelationshipIdentifier.InterruptionPullRequestToInterruption,
                    (interruption, query) => query.Where(a => a.InterruptionId == interruption.Id)
                );
        }
    }
}
