/*
 * Records that an API key was deleted, carrying only its id; it has no ToApiEvent mapping.
 */
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Model.Users.Events;

public class ApiKeyDeletedDomainEvent : IDomainEvent
{
    public ApiKeyDeletedDomainEvent(ApiKeyId apiKeyId)
    {
        ApiKeyId = apiKeyId;
    }

    public ApiKeyId ApiKeyId { get; }
}
