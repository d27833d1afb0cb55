/*
 * Event naming one ArgoCD application, by space id and application id, whose git sync-status
 * sources changed. It holds no details of the change, only the two ids fixed in the constructor.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Kubernetes.ArgoCD;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Kubernetes.ArgoCD.MessageContracts
{
    [MessageContract]
    public class ArgoCDApplicationGitSyncStatusSourcesModifiedEventV1 : IEvent
    {
        public ArgoCDApplicationGitSyncStatusSourcesModifiedEventV1(SpaceId spaceId, ArgoCDApplicationId applicationId)
        {
            SpaceId = spaceId;
            ApplicationId = applicationId;
        }

        [Required] public SpaceId SpaceId { get; }

        [Required] public ArgoCDApplicationId ApplicationId { get; }
    }
}
