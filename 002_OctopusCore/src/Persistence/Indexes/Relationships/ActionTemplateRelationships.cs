/*
 * Registers one follower: deleting an ActionTemplate reports DeploymentProcess documents whose
 * RelatedDocumentIds column matches a LIKE pattern built from the template id.
 */
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence.Deletion;

namespace Octopus.Core.Persistence.Indexes.Relationships
{
    public class ActionTemplateRelationships : IContributeRelationships
    {
        public void ContributeRelationships(IHaveRelationships relationships)
        {
            // No refine function is given, so every row the SQL matches is reported as a
            // reference.
            relationships.AddRelationship<ActionTemplate, DeploymentProcess>(RelationshipIdentifier.DeploymentProcessToStepTemplate,
                                                                             (document, query) => query.Where("[RelatedDocumentIds] LIKE @documentId")
                                                                                                       .LikePipedParameter("documentId", document.Id));
        }
    }
}
