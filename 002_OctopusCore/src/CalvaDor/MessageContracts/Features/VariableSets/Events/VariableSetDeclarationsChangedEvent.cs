using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.VariableSets.Events;

/// <summary>
/// The variables declared in a variable set were changed; the set is named by its owner.
/// </summary>
[MessageContract]
public class VariableSetDeclarationsChangedEvent : IEvent
{
    public VariableSetDeclarationsChangedEvent(string ownerId)
    {
        OwnerId = ownerId;
    }

    [Required]
    public string OwnerId { get; }
}
