using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.VariableSets.Events;

/// <summary>
/// A tenant variable was added.
/// </summary>
[MessageContract]
public class TenantVariableAddedEvent : IEvent
{
    public TenantVariableAddedEvent(string id)
    {
        Id = id;
    }

    [Required]
    public string Id { get; }
}
