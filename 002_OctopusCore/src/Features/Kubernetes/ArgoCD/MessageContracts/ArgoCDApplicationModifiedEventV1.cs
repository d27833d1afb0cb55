/*
 * Event naming a modified ArgoCD application by space id and application id. Like the other
 * id-only events here it carries no application data, and both ids are fixed at construction.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Kubernetes.ArgoCD;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Kubernetes.ArgoCD.MessageContracts
{
    [MessageContract]
    public class ArgoCDApplicationModifiedEventV1 : IEvent
    {
        public ArgoCDApplicationModifiedEventV1(SpaceId spaceId, ArgoCDApplicationId applicationId)
        {
            SpaceId = spaceId;
            ApplicationId = applicationId;
        }

        [Required] public SpaceId SpaceId { get; }

        [Required] public ArgoCDApplicationId ApplicationId { get; }
    }
}
