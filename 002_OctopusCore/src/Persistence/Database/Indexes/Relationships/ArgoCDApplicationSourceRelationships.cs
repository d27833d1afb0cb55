/*
 * Registers one relationship tying a single ArgoCD application source to the source Git state
 * records that belong to it.
 */
using System.Linq;
using Octopus.Core.Model.Kubernetes.ArgoCD;
using Octopus.Core.Persistence.Database.Deletion;
using CalvaDor.MessageContracts.Features.Kubernetes.ArgoCD;

namespace Octopus.Core.Persistence.Database.Indexes.Relationships
{
    public class ArgoCDApplicationSourceRelationships : IContributeRelationships
    {
        public void ContributeRelationships(IHaveRelationships relationships)
        {
            // Both the application Id and the source Index must match, so for a source with Index
            // 1, states with index 0 in the same application are left out.
            relationships.AddRelationship<ArgoCDApplicationSource, ArgoCDApplicationSourceGitState, ArgoCDApplicationSourceGitStateId>(
                RelationshipIdentifier.ArgoCDApplicationSourceGitStateToArgoCDApplicationSource,
                (applicationSource, query) =>
                    query.Where(a => a.ArgoCDApplicationId == applicationSource.ArgoCDApplicationId
                                     && a.ArgoCDApplicationSourceIndex == applicationSource.Index));
        }
    }
}
