/*
 * Registers one relationship from a deployment target to the variable sets whose
 * RelatedDocumentIds contain the target's Id.
 */
using System.Linq;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence.Database.Deletion;
using Octopus.Data;

namespace Octopus.Core.Persistence.Database.Indexes.Relationships
{
    public class DeploymentTargetRelationships : IContributeRelationships
    {
        public void ContributeRelationships(IHaveRelationships relationships)
        {
            // Frozen variable sets are filtered out, so a match needs both the Id and IsFrozen
            // false.
            relationships
                .AddRelationship<DeploymentTarget, VariableSet, VariableSetIdentifier>(RelationshipIdentifier.VariableSetToDeploymentTarget,
                    (machine, query) => query
                        .Where(v => v.RelatedDocumentIds.Contains(machine.Id))
                        .Where(v => !v.IsFrozen)
                );
        }
    }
}
