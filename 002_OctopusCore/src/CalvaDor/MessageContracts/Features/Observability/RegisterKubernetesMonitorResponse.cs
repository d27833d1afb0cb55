/*
 * Defines the reply to registering a Kubernetes monitor: one KubernetesMonitorResource, set by the
 * public constructor and left null by the protected empty one.
 */
using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.Observability;

/// <summary>
/// The Kubernetes monitor that was registered.
/// </summary>
[MessageContract]
public class RegisterKubernetesMonitorResponse
{
    protected RegisterKubernetesMonitorResponse()
    {
    }

    public RegisterKubernetesMonitorResponse(KubernetesMonitorResource resource)
    {
        Resource = resource;
    }

    [Required]
    public KubernetesMonitorResource Resource { get; set; } = default!;
}
