using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.MessageContracts.Features.Observability;

/// <summary>
/// Registers a Kubernetes monitor installation. Only the space is named here: no caller reads or sets more.
/// </summary>
[MessageContract]
public class RegisterKubernetesMonitorCommand : ICommand<RegisterKubernetesMonitorCommand, RegisterKubernetesMonitorResponse>, ISpaceScoped
{
    [Required]
    public SpaceId SpaceId { get; set; } = default!;

}
