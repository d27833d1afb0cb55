/*
 * Registers which documents are linked to a parent deployment environment: accounts, deployment
 * targets, variable sets and certificates. Each link has its own RelationshipIdentifier and a
 * filter that, given the environment, narrows a query of the linked type.
 */
using System.Linq;
using Octopus.Core.Model.Accounts.Spaces;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence.Database.Deletion;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;

namespace Octopus.Core.Persistence.Database.Indexes.Relationships;

public class ParentDeploymentEnvironmentRelationships : IContributeRelationships
{
    public void ContributeRelationships(IHaveRelationships relationships)
    {
        // Accounts, targets and certificates store environment ids as a converted type, so env.Id
        // goes through ToDeploymentEnvironmentId; variable sets match env.Id itself in
        // RelatedDocumentIds.
        relationships
            .AddRelationship<ParentDeploymentEnvironment, SpaceAccount>(RelationshipIdentifier.AccountToParentEnvironment, 
                (env, query) => query.Where(a => a.EnvironmentIds.Contains(env.Id.ToDeploymentEnvironmentId())))
            .AddRelationship<ParentDeploymentEnvironment, DeploymentTarget>(RelationshipIdentifier.DeploymentTargetToParentEnvironment,
                (env, query) => query.Where(t => t.EnvironmentIds.Contains(env.Id.ToDeploymentEnvironmentId())))
            .AddRelationship<ParentDeploymentEnvironment, VariableSet, VariableSetIdentifier>(RelationshipIdentifier.VariableSetToParentEnvironment,
                (env, query) => query.Where(v => v.RelatedDocumentIds.Contains(env.Id) && !v.IsFrozen))
            .AddRelationship<ParentDeploymentEnvironment, Certificate>(RelationshipIdentifier.CertificateToParentEnvironment,
                (env, query) => query.Where(c => c.EnvironmentIds.Contains(env.Id.ToDeploymentEnvironmentId())));
    }
}
