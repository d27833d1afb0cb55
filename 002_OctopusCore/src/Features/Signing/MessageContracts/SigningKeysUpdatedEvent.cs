/*
 * Event with no payload that UpdateSigningKeyCache handles by reloading all signing keys.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Signing.MessageContracts;

[MessageContract]
public class SigningKeysUpdatedEvent : IEvent
{
}
