using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Tenants;

namespace CalvaDor.MessageContracts.Features.VariableSets.Events;

/// <summary>
/// The value of a tenant variable was changed.
/// </summary>
[MessageContract]
public class TenantVariableValueChangedEvent : IEvent
{
    public TenantVariableValueChangedEvent(string id, TenantId tenantId)
    {
        Id = id;
        TenantId = tenantId;
    }

    [Required]
    public string Id { get; }

    [Required]
    public TenantId TenantId { get; }
}
