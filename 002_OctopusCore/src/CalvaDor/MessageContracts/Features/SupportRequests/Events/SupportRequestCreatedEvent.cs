/*
 * Carries the id of a new support request as an event. The id is get-only, so it is fixed once the
 * constructor has set it.
 */
using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.SupportRequests.Events;

/// <summary>
/// A support request was created.
/// </summary>
[MessageContract]
public class SupportRequestCreatedEvent : IEvent
{
    public SupportRequestCreatedEvent(SupportRequestId supportRequestId)
    {
        SupportRequestId = supportRequestId;
    }

    [Required]
    public SupportRequestId SupportRequestId { get; }
}
