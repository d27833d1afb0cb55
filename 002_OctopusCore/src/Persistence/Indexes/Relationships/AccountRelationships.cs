/*
 * Registers Account as a deleted type whose references are found through the RelatedDocument table
 * rather than through a column on each document. The cascade types are deployment targets,
 * workers, deployment processes, variable sets and tenant variables.
 */
using Octopus.Core.Model.Environments.Accounts;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Machines.Workers;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence.Deletion;

namespace Octopus.Core.Persistence.Indexes.Relationships
{
    public class AccountRelationships : IContributeRelationships
    {
        public void ContributeRelationships(IHaveRelationships relationships)
        {
            // Each call returns the same registry, so this chain adds five followers in order, and
            // an account's references are reported in that order.
            relationships.AddRelationshipsUsingRelatedDocumentTable<Account, DeploymentTarget>(RelationshipIdentifier.DeploymentTargetToAccount)
                         .AddRelationshipsUsingRelatedDocumentTable<Account, Worker>(RelationshipIdentifier.WorkerToAccount)
                         .AddRelationshipsUsingRelatedDocumentTable<Account, DeploymentProcess>(RelationshipIdentifier.DeploymentProcessToAccount)
                         .AddRelationshipsUsingRelatedDocumentTable<Account, VariableSet>(RelationshipIdentifier.VariableSetToAccount)
                         .AddRelationshipsUsingRelatedDocumentTable<Account, TenantVariable>(RelationshipIdentifier.TenantVariableToAccount);
        }
    }
}
