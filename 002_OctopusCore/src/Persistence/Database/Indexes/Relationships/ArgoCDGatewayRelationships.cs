/*
 * Registers one relationship from an ArgoCD gateway to the ArgoCD applications whose
 * ArgoCDGatewayId equals the gateway's Id.
 */
using System.Linq;
using Octopus.Core.Model.Kubernetes.ArgoCD;
using Octopus.Core.Persistence.Database.Deletion;
using CalvaDor.MessageContracts.Features.Kubernetes.ArgoCD;

namespace Octopus.Core.Persistence.Database.Indexes.Relationships
{
    public class ArgoCDGatewayRelationships : IContributeRelationships
    {
        public void ContributeRelationships(IHaveRelationships relationships)
        {
            // The third type argument, ArgoCDApplicationId, matches the Id type of the queried
            // applications.
            relationships.AddRelationship<ArgoCDGateway, ArgoCDApplication, ArgoCDApplicationId>(
                RelationshipIdentifier.ArgoCDApplicationToArgoCDGateway,
                (gateway, query) => query.Where(a => a.ArgoCDGatewayId == gateway.Id));
        }
    }
}
