/*
 * An event that records which user performed it.
 */
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Model
{
    public interface IUserActionedEvent : CalvaDor.MessageContracts.IEvent
    {
        UserId PerformedBy { get; }
    }
}
