/*
 * Deletion event that names an ArgoCD application only by its space id and application id, not by
 * a full resource snapshot. Both values are set once in the constructor and are read-only.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Kubernetes.ArgoCD;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Kubernetes.ArgoCD.MessageContracts
{
    [MessageContract]
    public class ArgoCDApplicationDeletedEventV2 : IEvent
    {
        public ArgoCDApplicationDeletedEventV2(SpaceId spaceId, ArgoCDApplicationId argoCDApplicationId)
        {
            SpaceId = spaceId;
            ArgoCDApplicationId = argoCDApplicationId;
        }

        [Required] public SpaceId SpaceId { get; }

        [Required] public ArgoCDApplicationId ArgoCDApplicationId { get; }
    }
}
