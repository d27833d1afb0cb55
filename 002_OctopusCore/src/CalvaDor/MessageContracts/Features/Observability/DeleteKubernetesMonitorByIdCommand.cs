/*
 * Defines the command that deletes one Kubernetes monitor, found by a KubernetesMonitorId within a
 * space. Both values are required and are set together by the public constructor. The reply type
 * is DeleteKubernetesMonitorByIdResponse.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.MessageContracts.Features.Observability;

/// <summary>
/// Deletes a Kubernetes monitor of a space by its id.
/// </summary>
[MessageContract]
public class DeleteKubernetesMonitorByIdCommand : ICommand<DeleteKubernetesMonitorByIdCommand, DeleteKubernetesMonitorByIdResponse>, ISpaceScoped
{
    protected DeleteKubernetesMonitorByIdCommand()
    {
    }

    public DeleteKubernetesMonitorByIdCommand(SpaceId spaceId, KubernetesMonitorId id)
    {
        SpaceId = spaceId;
        Id = id;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = default!;

    [Required]
    public KubernetesMonitorId Id { get; set; } = default!;
}
