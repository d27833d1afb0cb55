/*
 * Immutable value pairing an API event with the message destination it targets.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Infrastructure.DomainEvents;

public readonly record struct ApiEventAndDestination(IEvent ApiEvent, MessageDestination Destination);
