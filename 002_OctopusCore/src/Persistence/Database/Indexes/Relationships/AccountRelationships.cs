/*
 * Registers the rules that find documents referencing an account in a space, so that deleting the
 * account can list them. Each rule uses the related-document usage lookup, which narrows each
 * candidate table to the ids recorded against the account.
 */
using Octopus.Core.Features.DeploymentTargets.View;
using Octopus.Core.Model.Accounts.Spaces;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Machines.Workers;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence.Database.Deletion;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Persistence.Database.Indexes.Relationships
{
    public class AccountRelationships : IContributeRelationships
    {
        public void ContributeRelationships(IHaveRelationships relationships)
        {
            // Deployment targets and workers are projected to just Id and Name, and variable sets
            // carry owner and frozen state as well. Deployment processes, tenant variables and
            // runbook processes are loaded whole, each with its own key type.
            relationships
                .AddRelationshipsUsingRelatedDocumentTableWithProjection<SpaceAccount, DeploymentTarget, string, DeploymentTargetUsage>(
                    RelationshipIdentifier.DeploymentTargetToAccount,
                    target => new DeploymentTargetUsage()
                    {
                        Id = target.Id, Name = target.Name
                    })
                .AddRelationshipsUsingRelatedDocumentTableWithProjection<SpaceAccount, Worker, string, WorkerUsage>(
                    RelationshipIdentifier.WorkerToAccount,
                    worker => new WorkerUsage()
                    {
                        Id = worker.Id, Name = worker.Name
                    })
                .AddRelationshipsUsingRelatedDocumentTable<SpaceAccount, DeploymentProcess, DeploymentProcessIdentifier>(RelationshipIdentifier.DeploymentProcessToAccount)
                .AddRelationshipsUsingRelatedDocumentTable<SpaceAccount, TenantVariable, string>(RelationshipIdentifier.TenantVariableToAccount)
                .AddRelationshipsUsingRelatedDocumentTable<SpaceAccount, RunbookProcess, RunbookProcessIdentifier>(RelationshipIdentifier.RunbookProcessToAccount)
                .AddRelationshipsUsingRelatedDocumentTableWithProjection<SpaceAccount, VariableSet, VariableSetIdentifier, VariableSetUsage>(
                    RelationshipIdentifier.VariableSetToAccount,
                    v => new VariableSetUsage(v.Id, v.OwnerId, v.IsFrozen, v.OwnerType));
        }
    }
}
