/*
 * Registers the rules that find deployment and runbook processes referencing a step template,
 * using the related-document usage lookup.
 */
using System.Linq;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence.Database.Deletion;

namespace Octopus.Core.Persistence.Database.Indexes.Relationships
{
    public class ActionTemplateRelationships : IContributeRelationships
    {
        public void ContributeRelationships(IHaveRelationships relationships)
        {
            relationships
                .AddRelationshipsUsingRelatedDocumentTable<ActionTemplate, DeploymentProcess, DeploymentProcessIdentifier>(
                    RelationshipIdentifier.DeploymentProcessToStepTemplate,
                    (_, query) => query.Where(x => !x.IsFrozen)
                )
                .AddRelationshipsUsingRelatedDocumentTable<ActionTemplate, RunbookProcess, RunbookProcessIdentifier>(
                    RelationshipIdentifier.RunbookProcessToStepTemplate,
                    (_, query) => query.Where(x => !x.IsFrozen)
                );
        }
    }
}
