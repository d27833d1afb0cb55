/*
 * Defines the reply to the monitor lookup, wrapping one KubernetesMonitorResource. It has the same
 * shape as the register reply but is a separate type.
 */
using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.Observability;

/// <summary>
/// The Kubernetes monitor that was asked for.
/// </summary>
[MessageContract]
public class GetKubernetesMonitorByIdResponse
{
    protected GetKubernetesMonitorByIdResponse()
    {
    }

    public GetKubernetesMonitorByIdResponse(KubernetesMonitorResource resource)
    {
        Resource = resource;
    }

    [Required]
    public KubernetesMonitorResource Resource { get; set; } = default!;
}
