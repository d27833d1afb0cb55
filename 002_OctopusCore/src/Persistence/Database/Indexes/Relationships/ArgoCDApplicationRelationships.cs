/*
 * Registers one relationship tying an ArgoCD application to its source Git state records, found by
 * matching the application's Id.
 */
using System.Linq;
using Octopus.Core.Model.Kubernetes.ArgoCD;
using Octopus.Core.Persistence.Database.Deletion;
using CalvaDor.MessageContracts.Features.Kubernetes.ArgoCD;

namespace Octopus.Core.Persistence.Database.Indexes.Relationships
{
    public class ArgoCDApplicationRelationships : IContributeRelationships
    {
        public void ContributeRelationships(IHaveRelationships relationships)
        {
            // Matching on the application Id alone takes in the state records of every source
            // index.
            relationships.AddRelationship<ArgoCDApplication, ArgoCDApplicationSourceGitState, ArgoCDApplicationSourceGitStateId>(
                RelationshipIdentifier.ArgoCDApplicationSourceGitStateToArgoCDApplication,
                (argoCDApplication, query) => query.Where(a => a.ArgoCDApplicationId == argoCDApplication.Id));
        }
    }
}
