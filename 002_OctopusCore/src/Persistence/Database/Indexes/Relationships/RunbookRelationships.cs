/*
 * Tells the relationship registry how to find the documents tied to a Runbook. These are its
 * process, snapshots, project triggers, webhook triggers and variable sets. Each entry gets a
 * filter that matches the related document's owner, runbook or related-document field against the
 * runbook id in its legacy string form.
 */
using System.Linq;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Projects.ProjectTrigger;
using Octopus.Core.Model.Variables;
using Octopus.Core.Model.WebhookTriggers;
using Octopus.Core.Persistence.Database.Deletion;
using CalvaDor.MessageContracts.Features.WebhookTriggers;

namespace Octopus.Core.Persistence.Database.Indexes.Relationships
{
    public class RunbookRelationships : IContributeRelationships
    {
        public void ContributeRelationships(IHaveRelationships relationships)
        {
            // Every filter compares against runbook.Id.ToLegacyStringId(), so the related
            // documents hold the runbook id as a string rather than as the typed id. The
            // VariableSetToStaticEnvironment and VariableSetToRunbook entries use the same
            // predicate: frozen variable sets are skipped, and a set matches when its
            // RelatedDocumentIds list contains the runbook id.
            relationships
                .AddRelationship<Runbook, RunbookProcess, RunbookProcessIdentifier>(RelationshipIdentifier.RunbookProcessToRunbook,
                    (runbook, query) => query.Where(r => r.OwnerId == runbook.Id.ToLegacyStringId()))
                .AddRelationship<Runbook, RunbookSnapshot>(RelationshipIdentifier.RunbookSnapshotToRunbook,
                    (runbook, query) => query.Where(r => r.RunbookId == runbook.Id.ToLegacyStringId()))
                .AddRelationship<Runbook, ProjectTrigger>(RelationshipIdentifier.RunbookTriggerToRunbook,
                    (runbook, query) => query.Where(p => p.RunbookId == runbook.Id.ToLegacyStringId()))
                .AddRelationship<Runbook, VariableSet, VariableSetIdentifier>(RelationshipIdentifier.VariableSetToStaticEnvironment,
                    (runbook, query) => query.Where(v => !v.IsFrozen && v.RelatedDocumentIds.Contains(runbook.Id.ToLegacyStringId())))
                .AddRelationship<Runbook, VariableSet, VariableSetIdentifier>(RelationshipIdentifier.VariableSetToRunbook,
                    (runbook, query) => query.Where(v => !v.IsFrozen && v.RelatedDocumentIds.Contains(runbook.Id.ToLegacyStringId())))
                .AddRelationship<Runbook, RunbookWebhookTrigger, RunbookWebhookTriggerId>(RelationshipIdentifier.RunbookWebhookTriggerToRunbook,
                    (runbook, query) => query.Where(w => w.RunbookId == runbook.Id.ToLegacyStringId()));
        }
    }
}
