/*
 * Defines the request that reads one Kubernetes monitor. It takes the same space and monitor id
 * pair as the delete command, and GetKubernetesMonitorByIdResponse answers it by wrapping a
 * KubernetesMonitorResource.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.MessageContracts.Features.Observability;

/// <summary>
/// Reads a Kubernetes monitor of a space by its id.
/// </summary>
[MessageContract]
public class GetKubernetesMonitorByIdRequest : IRequest<GetKubernetesMonitorByIdRequest, GetKubernetesMonitorByIdResponse>, ISpaceScoped
{
    protected GetKubernetesMonitorByIdRequest()
    {
    }

    public GetKubernetesMonitorByIdRequest(SpaceId spaceId, KubernetesMonitorId id)
    {
        SpaceId = spaceId;
        Id = id;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = default!;

    [Required]
    public KubernetesMonitorId Id { get; set; } = default!;
}
