/*
 * Reports a deleted tenant variable by its string id and by the tenant that held it. Both
 * properties are get-only, so they are fixed by the constructor.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Tenants;

namespace CalvaDor.MessageContracts.Features.VariableSets.Events;

/// <summary>
/// A tenant variable was deleted.
/// </summary>
[MessageContract]
public class TenantVariableDeletedEvent : IEvent
{
    public TenantVariableDeletedEvent(string id, TenantId tenantId)
    {
        Id = id;
        TenantId = tenantId;
    }

    [Required]
    public string Id { get; }

    [Required]
    public TenantId TenantId { get; }
}
