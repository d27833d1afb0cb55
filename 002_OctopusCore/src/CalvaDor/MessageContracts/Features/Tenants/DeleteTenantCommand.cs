/*
 * Names the tenant to delete and the space that holds it. Because the command is space scoped, it
 * carries the space id beside the tenant id.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.MessageContracts.Features.Tenants;

/// <summary>
/// Deletes one tenant of a space.
/// </summary>
[MessageContract]
public class DeleteTenantCommand : ICommand<DeleteTenantCommand, DeleteTenantResponse>, ISpaceScoped
{
    protected DeleteTenantCommand()
    {
    }

    /// <summary>
    /// The tenant id comes first and the space id second.
    /// </summary>
    public DeleteTenantCommand(TenantId id, SpaceId spaceId)
    {
        Id = id;
        SpaceId = spaceId;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = default!;

    [Required]
    public TenantId Id { get; set; } = default!;
}
