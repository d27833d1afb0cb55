/*
 * Registers the variable sets that refer to a deployment target. It matches the target's Id
 * against each set's RelatedDocumentIds with LikePipedParameter and ignores sets whose IsFrozen is
 * 1.
 */
using Nevermore;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence.Deletion;

namespace Octopus.Core.Persistence.Indexes.Relationships
{
    public class DeploymentTargetRelationships : IContributeRelationships
    {
        public void ContributeRelationships(IHaveRelationships relationships)
        {
            relationships.AddRelationship<DeploymentTarget, VariableSet>(
                RelationshipIdentifier.VariableSetToDeploymentTarget, 
                (machine, query) => query.Where("[RelatedDocumentIds] LIKE @mId AND [IsFrozen] = 0").LikePipedParameter("mId", machine.Id));
        }
    }
}
